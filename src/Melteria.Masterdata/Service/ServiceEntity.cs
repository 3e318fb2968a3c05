/*
 * A tenant-owned service holds an active flag, a service type and an owned service group. The
 * group's name is fixed at construction. The group is stored as columns of the Services table.
 */
using Melteria.Masterdata.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.Service;

public class ServiceEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for EF Core to materialize rows.
    /// </summary>
    protected ServiceEntity() { }

    public ServiceEntity(Guid id, Guid? tenantId, bool isActive, ServiceTypeEnum serviceType, ServiceGroupValueObject serviceGroup) : base(id)
    {
        TenantId = tenantId;
        IsActive = isActive;
        ServiceType = serviceType;
        ServiceGroup = serviceGroup;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual bool IsActive { get; set; }
    public virtual ServiceTypeEnum ServiceType { get; set; }
    /// <summary>
    /// Assign a new value object to change the group name, since its setter is protected.
    /// </summary>
    public virtual ServiceGroupValueObject ServiceGroup { get; set; }
}

/// <summary>The service group of a service, owned by the service.</summary>
public class ServiceGroupValueObject
{
    protected ServiceGroupValueObject() { }

    /// <summary>
    /// The only way to set the group name from outside the class.
    /// </summary>
    public ServiceGroupValueObject(string serviceGroupName)
    {
        ServiceGroupName = serviceGroupName;
    }

    public virtual string? ServiceGroupName { get; protected set; }
}
