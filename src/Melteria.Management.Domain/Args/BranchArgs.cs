/*
 * Input shapes for branch operations: CreateBranchArgs feeds BranchEntity.Create, UpdateBranchArgs
 * feeds BranchManager.UpdateAsync and BranchEntity.Update, and the filter shape narrows
 * BranchManager.CreateFilteredQuery.
 */
namespace Melteria.Management.Args.Branch;

public class CreateBranchArgs
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateBranchArgs
{
    public string Code { get; set; }
    public string Name { get; set; }

    /// <summary>Null leaves the branch's state unchanged.</summary>
    public bool? IsActive { get; set; }
}

public class BranchCreateFilteredQueryArgs
{
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Null adds no filter on the active state.
    /// </summary>
    public bool? IsActive { get; set; }
}
