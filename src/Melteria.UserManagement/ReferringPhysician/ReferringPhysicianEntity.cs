/*
 * Models a referring physician as a fully audited, multi-tenant aggregate root whose only own data
 * is the tenant id, fixed at construction.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    protected ReferringPhysicianEntity() { }

    public ReferringPhysicianEntity(Guid id, Guid? tenantId) : base(id)
    {
        TenantId = tenantId;
    }

    public virtual Guid? TenantId { get; protected set; }
}
