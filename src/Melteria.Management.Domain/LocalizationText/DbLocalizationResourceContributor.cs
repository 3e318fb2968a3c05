/*
 * Plugs stored LocalizationText rows into a localization resource as a dynamic contributor.
 * Initialize records the resource name and service provider, which GetOrNull and Fill then use
 * through GetTexts. GetTexts caches one key-to-text map per tenant id and culture under a lock,
 * and Read fills each map by layering host rows, then tenant rows, through AddRows. Entries never
 * leave the cache, so rows saved or reset later are not seen by this instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using LocalizationTextEntity = Melteria.Management.Domain.LocalizationText.LocalizationText;

namespace Melteria.Management.LocalizationText;

/// <summary>
/// Serves the stored texts of its resource over the static ones: the current tenant's text of a key wins over the host's.
/// The texts of a (tenant, culture) are read once per localizer, synchronously, in a unit of work.
/// </summary>
public class DbLocalizationResourceContributor : ILocalizationResourceContributor
{
    /// <summary>
    /// Keyed by tenant id and culture; a null tenant id holds host-only texts.
    /// </summary>
    private readonly Dictionary<(Guid? TenantId, string CultureName), Dictionary<string, string>> _texts = new();
    private string _resourceName;
    private IServiceProvider _serviceProvider;

    public bool IsDynamic => true;

    /// <summary>
    /// Must run before GetOrNull or Fill, which both read these two fields.
    /// </summary>
    public void Initialize(LocalizationResourceInitializationContext context)
    {
        _resourceName = context.Resource.ResourceName;
        _serviceProvider = context.ServiceProvider;
    }

    public LocalizedString GetOrNull(string cultureName, string name)
    {
        // Returns null, not an empty string, when no stored row has the key, so the localization
        // system falls back to its other contributors.
        return GetTexts(cultureName).TryGetValue(name, out var value) ? new LocalizedString(name, value) : null;
    }

    public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
    {
        foreach (var (name, value) in GetTexts(cultureName))
        {
            // Overwrites any entry already in the dictionary under the same name.
            dictionary[name] = new LocalizedString(name, value);
        }
    }

    private Dictionary<string, string> GetTexts(string cultureName)
    {
        // The tenant is read on every call, so one instance serves each tenant from its own cache
        // entry.
        var currentTenant = _serviceProvider.GetRequiredService<ICurrentTenant>();
        var cacheKey = (currentTenant.Id, cultureName);
        // The lock spans the database read, so concurrent first requests read each key once, but a
        // slow read also holds up lookups for every other tenant and culture.
        lock (_texts)
        {
            if (!_texts.TryGetValue(cacheKey, out var texts))
            {
                texts = Read(currentTenant, cultureName);
                _texts[cacheKey] = texts;
            }
            return texts;
        }
    }

    private Dictionary<string, string> Read(ICurrentTenant currentTenant, string cultureName)
    {
        var repository = _serviceProvider.GetRequiredService<IRepository<LocalizationTextEntity, Guid>>();
        // The unit of work gives the repository a database context even when no surrounding one is
        // active.
        using var uow = _serviceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();

        var texts = new Dictionary<string, string>();
        // Host rows go in first, with the tenant filter switched to the host.
        using (currentTenant.Change(null))
        {
            AddRows(repository, cultureName, texts);
        }
        // Tenant rows go in second, so on a shared key they overwrite the host's. Example: host
        // "Title" = "Orders" and tenant "Title" = "Jobs" give "Jobs", while a key only the host
        // has keeps the host text.
        if (currentTenant.IsAvailable)
        {
            AddRows(repository, cultureName, texts);
        }
        return texts;
    }

    /// <summary>Adds the rows that the tenant filter shows now (the host's inside Change(null)), over those already there.</summary>
    private void AddRows(IRepository<LocalizationTextEntity, Guid> repository, string cultureName, Dictionary<string, string> texts)
    {
        // Blocks on the async queryable because the contributor interface is synchronous. Only Key
        // and Value are fetched, and if one scope holds two rows with the same key, the last row
        // returned wins.
        var rows = repository.GetQueryableAsync().GetAwaiter().GetResult()
            .Where(x => x.ResourceName == _resourceName && x.CultureName == cultureName)
            .Select(x => new { x.Key, x.Value })
            .ToList();
        foreach (var row in rows)
        {
            texts[row.Key] = row.Value;
        }
    }
}
