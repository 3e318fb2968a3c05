/*
 * A tenant-owned modality with an active flag and two owned values: the branch it stands in and
 * its group. Each owned value holds one name, fixed at construction. ConfigureMasterdata stores
 * both as columns of the Modalities table.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.Modality;

public class ModalityEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for EF Core to materialize rows.
    /// </summary>
    protected ModalityEntity() { }

    public ModalityEntity(Guid id, Guid? tenantId, bool isActive, BranchValueObject branch, ModalityGroupValueObject group) : base(id)
    {
        TenantId = tenantId;
        IsActive = isActive;
        Branch = branch;
        Group = group;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual bool IsActive { get; set; }
    /// <summary>
    /// To change a branch or group name, assign a new value object, because the name setters are
    /// protected.
    /// </summary>
    public virtual BranchValueObject Branch { get; set; }
    public virtual ModalityGroupValueObject Group { get; set; }
}

/// <summary>The branch a modality stands in, owned by the modality.</summary>
public class BranchValueObject
{
    protected BranchValueObject() { }

    /// <summary>
    /// The only way to set the branch name from outside the class.
    /// </summary>
    public BranchValueObject(string branchName)
    {
        BranchName = branchName;
    }

    public virtual string? BranchName { get; protected set; }
}

/// <summary>The modality group of a modality, owned by the modality.</summary>
public class ModalityGroupValueObject
{
    protected ModalityGroupValueObject() { }

    /// <summary>
    /// The only way to set the group name from outside the class.
    /// </summary>
    public ModalityGroupValueObject(string modalityGroupName)
    {
        ModalityGroupName = modalityGroupName;
    }

    public virtual string? ModalityGroupName { get; protected set; }
}
