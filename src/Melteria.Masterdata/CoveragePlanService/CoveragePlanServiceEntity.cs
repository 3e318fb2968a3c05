/*
 * A tenant-owned coverage plan service entity that carries only its id, tenant and the audit
 * fields of its base.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.CoveragePlanService;

public class CoveragePlanServiceEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    protected CoveragePlanServiceEntity() { }

    public CoveragePlanServiceEntity(Guid id, Guid? tenantId) : base(id)
    {
        TenantId = tenantId;
    }

    public virtual Guid? TenantId { get; protected set; }
}
