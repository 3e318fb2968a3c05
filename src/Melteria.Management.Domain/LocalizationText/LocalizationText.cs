using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.Domain.LocalizationText;

/// <summary>A stored text that overrides a key of a localization resource for one culture: the host's
/// (no tenant) for every tenant, or one tenant's own.</summary>
public class LocalizationText : AggregateRoot<Guid>, IMultiTenant
{
    protected LocalizationText() { }

    public LocalizationText(Guid id, Guid? tenantId, string resourceName, string cultureName, string key, string value) : base(id)
    {
        TenantId = tenantId;
        ResourceName = resourceName;
        CultureName = cultureName;
        Key = key;
        Value = value;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual string ResourceName { get; protected set; }
    public virtual string CultureName { get; protected set; }
    public virtual string Key { get; protected set; }
    public virtual string Value { get; protected set; }

    public void SetValue(string value)
    {
        Value = value;
    }
}
