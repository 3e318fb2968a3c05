/*
 * A tenant-owned provider holds its name, active flag, payment type and contract terms, all set
 * through its constructor. Only the tenant cannot be changed afterward.
 */
using Melteria.Masterdata.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.Provider;

public class ProviderEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for EF Core to materialize rows.
    /// </summary>
    protected ProviderEntity() { }

    public ProviderEntity(Guid id, Guid? tenantId, string name, bool isActive, PaymentTypeEnum paymentType,
        bool autoRenewal, DateTime contractExpireDate) : base(id)
    {
        TenantId = tenantId;
        Name = name;
        IsActive = isActive;
        PaymentType = paymentType;
        AutoRenewal = autoRenewal;
        ContractExpireDate = contractExpireDate;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; set; }
    public virtual bool IsActive { get; set; }
    public virtual PaymentTypeEnum PaymentType { get; set; }
    public virtual bool AutoRenewal { get; set; }
    /// <summary>
    /// A plain DateTime, written as a timestamp without time zone under the legacy Npgsql switch.
    /// </summary>
    public virtual DateTime ContractExpireDate { get; set; }
}
