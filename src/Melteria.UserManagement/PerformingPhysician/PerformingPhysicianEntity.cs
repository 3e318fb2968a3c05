/*
 * Models a performing physician, active or not, as a multi-tenant aggregate root that holds
 * calculation entities. Each calculation holds a list of modality group value objects that carry
 * only a name. Both constructors turn a null collection into an empty one, so ModalityGroups on
 * either level is not null after public construction. Only the class or a derived one can swap the
 * collections themselves, while callers can still change what they contain.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    protected PerformingPhysicianEntity() { }

    public PerformingPhysicianEntity(Guid id, Guid? tenantId, bool isActive,
        ICollection<PerformingPhysicianModalityGroupCalculationEntity> modalityGroups = null) : base(id)
    {
        TenantId = tenantId;
        IsActive = isActive;
        // For example, new PerformingPhysicianEntity(id, tenantId, true) leaves ModalityGroups an
        // empty list that is ready for Add.
        ModalityGroups = modalityGroups ?? new List<PerformingPhysicianModalityGroupCalculationEntity>();
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual bool IsActive { get; set; }
    public virtual ICollection<PerformingPhysicianModalityGroupCalculationEntity> ModalityGroups { get; protected set; }
}

/// <summary>A calculation of a performing physician over a set of modality groups.</summary>
public class PerformingPhysicianModalityGroupCalculationEntity : Entity<Guid>, IMultiTenant
{
    protected PerformingPhysicianModalityGroupCalculationEntity() { }

    public PerformingPhysicianModalityGroupCalculationEntity(Guid id, Guid? tenantId, List<ModalityGroupValueObject> modalityGroups) : base(id)
    {
        TenantId = tenantId;
        ModalityGroups = modalityGroups ?? new List<ModalityGroupValueObject>();
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual List<ModalityGroupValueObject> ModalityGroups { get; protected set; }
}

/// <summary>A modality group, owned by the calculation.</summary>
public class ModalityGroupValueObject
{
    protected ModalityGroupValueObject() { }

    public ModalityGroupValueObject(string modalityGroupName)
    {
        ModalityGroupName = modalityGroupName;
    }

    public virtual string? ModalityGroupName { get; protected set; }
}
