/*
 * Builds and caches, per culture, the full set of strings shipped by every registered localization
 * resource, and lists the resource names. The catalog is a singleton, so each culture's list is
 * built on its first request and then served from memory for the life of the process.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;

namespace Melteria.Management.LocalizationText;

public sealed record StaticLocalizationText(string ResourceName, string Key, string Value);

public interface ILocalizationTextCatalog
{
    Task<IReadOnlyList<StaticLocalizationText>> GetAsync(string cultureName);
    IReadOnlyList<string> GetResourceNames();
}

public class LocalizationTextCatalog :
    ILocalizationTextCatalog,
    ISingletonDependency
{
    protected IStringLocalizerFactory StringLocalizerFactory { get; }
    protected AbpLocalizationOptions LocalizationOptions { get; }

    /// <summary>
    /// Keyed by culture name; the shown code never removes or refreshes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<StaticLocalizationText>> _cache = new();

    public LocalizationTextCatalog(
        IStringLocalizerFactory stringLocalizerFactory,
        IOptions<AbpLocalizationOptions> localizationOptions)
    {
        StringLocalizerFactory = stringLocalizerFactory;
        LocalizationOptions = localizationOptions.Value;
    }

    public async Task<IReadOnlyList<StaticLocalizationText>> GetAsync(string cultureName)
    {
        if (_cache.TryGetValue(cultureName, out var cached))
        {
            return cached;
        }

        var texts = new List<StaticLocalizationText>();

        // Switches the current culture for the whole loop so each localizer returns strings in the
        // requested culture.
        using (CultureHelper.Use(cultureName))
        {
            foreach (var resourceName in GetResourceNames())
            {
                var localizer = await StringLocalizerFactory.CreateByResourceNameOrNullAsync(resourceName);
                // A resource with no localizer is skipped rather than failing the whole list.
                if (localizer == null)
                {
                    continue;
                }

                // The three flags include parent-culture strings but leave out base localizers and
                // dynamic contributors.
                var localizedStrings = await localizer.GetAllStringsAsync(true, false, false);
                texts.AddRange(localizedStrings.Select(x => new StaticLocalizationText(resourceName, x.Name, x.Value)));
            }
        }

        _cache[cultureName] = texts;

        return texts;
    }

    public IReadOnlyList<string> GetResourceNames()
    {
        // Names registered more than once are de-duplicated and then sorted, which fixes the order
        // in which GetAsync gathers texts.
        return LocalizationOptions.Resources.Values.Select(x => x.ResourceName).Distinct().OrderBy(x => x).ToArray();
    }
}
