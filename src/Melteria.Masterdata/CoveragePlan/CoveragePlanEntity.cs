/*
 * A tenant-owned coverage plan holds its name, active flag and an owned insurance provider value.
 * The provider's name is fixed at construction, and ConfigureMasterdata stores it as columns of
 * the plan's table.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.CoveragePlan;

public class CoveragePlanEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for EF Core to materialize rows.
    /// </summary>
    protected CoveragePlanEntity() { }

    public CoveragePlanEntity(Guid id, Guid? tenantId, string name, bool active, InsuranceProviderValueObject insuranceProvider) : base(id)
    {
        TenantId = tenantId;
        Name = name;
        Active = active;
        InsuranceProvider = insuranceProvider;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; set; }
    public virtual bool Active { get; set; }
    /// <summary>
    /// Replacing the whole object is the only way to change the provider name, since its setter is
    /// protected.
    /// </summary>
    public virtual InsuranceProviderValueObject InsuranceProvider { get; set; }
}

/// <summary>The insurance provider of a coverage plan, owned by the plan.</summary>
public class InsuranceProviderValueObject
{
    protected InsuranceProviderValueObject() { }

    /// <summary>
    /// The only way to set the name from outside the class.
    /// </summary>
    public InsuranceProviderValueObject(string insuranceProviderName)
    {
        InsuranceProviderName = insuranceProviderName;
    }

    public virtual string? InsuranceProviderName { get; protected set; }
}
