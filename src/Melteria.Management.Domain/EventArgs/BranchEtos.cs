namespace Melteria.Management.EventArgs;

/// <summary>A branch was created in PACS.</summary>
public class PacsBranchCreatedEto
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}

/// <summary>A branch was updated in PACS (created here when it is not known yet).</summary>
public class PacsBranchUpdatedEto
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}

/// <summary>A branch was deleted in PACS.</summary>
public class PacsBranchDeletedEventEto
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
}
