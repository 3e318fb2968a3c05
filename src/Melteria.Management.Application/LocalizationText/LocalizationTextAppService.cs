/*
 * Serves the management screen for localization texts by merging the strings each resource ships
 * for a culture with stored overrides, where a tenant override beats a host override. Reads
 * resolve the culture first, then build merged rows through BuildRowsAsync and CreateRow.
 * GetListAsync then filters, counts, sorts and pages those rows in memory. Writes go to the
 * localization text manager, and SaveAsync re-reads the saved key so the caller gets the merged
 * row. Listing and reading need the base permission, while saving and resetting each also need
 * their own permission.
 */
using System.Globalization;
using FluentResults;
using Melteria.Management.Args.LocalizationText;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.LocalizationText;

[Authorize("Management.LocalizationText")]
public class LocalizationTextAppService : ManagementAppService, ILocalizationTextAppService
{
    private readonly ILocalizationTextManager LocalizationTextManager;
    /// <summary>
    /// Supplies the shipped texts for a culture and the list of resource names.
    /// </summary>
    private readonly ILocalizationTextCatalog LocalizationTextCatalog;
    /// <summary>
    /// Holds the configured languages, which both the culture list and ResolveCultureName read.
    /// </summary>
    private readonly Volo.Abp.Localization.AbpLocalizationOptions LocalizationOptions;

    public LocalizationTextAppService(
        ILocalizationTextManager localizationTextManager,
        ILocalizationTextCatalog localizationTextCatalog,
        IOptions<Volo.Abp.Localization.AbpLocalizationOptions> localizationOptions)
    {
        LocalizationTextManager = localizationTextManager;
        LocalizationTextCatalog = localizationTextCatalog;
        LocalizationOptions = localizationOptions.Value;
    }

    public async Task<ResultDto<PagedResultDto<LocalizationTextDto>>> GetListAsync(LocalizationTextGetListDto input)
    {
        // A blank or unknown culture is replaced here, so rows are built for a configured language
        // whenever any language is configured.
        var cultureName = ResolveCultureName(input.CultureName);
        var rows = Filter(await BuildRowsAsync(cultureName, input.ResourceName), input);
        // Counted after filtering but before paging, so TotalCount is the number of matches and
        // not the page size.
        var totalCount = rows.Count;
        var items = Sort(rows, input.Sorting)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .ToList();

        return Result.Ok(new PagedResultDto<LocalizationTextDto>
        {
            Items = items,
            TotalCount = totalCount
        }).ToResultDto();
    }

    public async Task<ResultDto<LocalizationTextDto>> GetAsync(GetLocalizationTextDto input)
    {
        // Matches the key exactly. When ResourceName is blank, rows from every resource are built
        // and the first row with that key wins, with shipped texts coming before override-only
        // rows.
        var row = (await BuildRowsAsync(ResolveCultureName(input.CultureName), input.ResourceName))
            .FirstOrDefault(x => x.Key == input.Key);
        if (row == null)
        {
            return Result.Fail<LocalizationTextDto>(L[ManagementDomainErrorCodes.NotFound, "LocalizationText", input.Key].Value).ToResultDto();
        }

        return Result.Ok(row).ToResultDto();
    }

    public Task<ResultDto<List<string>>> GetResourceNamesAsync()
    {
        return Task.FromResult(Result.Ok(LocalizationTextCatalog.GetResourceNames().ToList()).ToResultDto());
    }

    public Task<ResultDto<List<LocalizationCultureDto>>> GetCulturesAsync()
    {
        return Task.FromResult(Result.Ok(LocalizationOptions.Languages
            .Select(x => new LocalizationCultureDto(x.CultureName, x.DisplayName))
            .ToList()).ToResultDto());
    }

    [Authorize("Management.LocalizationText.Update")]
    public async Task<ResultDto<LocalizationTextDto>> SaveAsync(SaveLocalizationTextDto input)
    {
        var response = await LocalizationTextManager.SaveAsync(input.ToSaveLocalizationTextArgs());

        if (response.IsFailed)
        {
            return Result.Fail<LocalizationTextDto>(response.Errors).ToResultDto();
        }

        // Re-reads through GetAsync so the response carries the merged default, override and
        // effective values rather than echoing the input.
        return await GetAsync(new GetLocalizationTextDto
        {
            ResourceName = input.ResourceName,
            CultureName = input.CultureName,
            Key = input.Key
        });
    }

    [Authorize("Management.LocalizationText.Delete")]
    public async Task<ResultDto> ResetAsync(ResetLocalizationTextDto input)
    {
        var response = await LocalizationTextManager.ResetAsync(input.ToResetLocalizationTextArgs());

        if (response.IsFailed)
        {
            return Result.Fail(response.Errors).ToResultDto();
        }

        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Accepts the requested culture only on an exact, case-sensitive match with a configured
    /// language. Otherwise it uses the first configured language, or the current UI culture when
    /// none is configured. Example: with languages en and tr, "fr" or "EN" resolves to "en".
    /// </summary>
    private string ResolveCultureName(string cultureName)
    {
        if (!string.IsNullOrWhiteSpace(cultureName) &&
            LocalizationOptions.Languages.Any(x => x.CultureName == cultureName))
        {
            return cultureName;
        }

        return LocalizationOptions.Languages.FirstOrDefault()?.CultureName ?? CultureInfo.CurrentUICulture.Name;
    }

    /// <summary>
    /// Produces one row per shipped text of the culture, limited to one resource when resourceName
    /// is given. It adds one more row for each stored override whose resource and key have no
    /// shipped text.
    /// </summary>
    private async Task<List<LocalizationTextDto>> BuildRowsAsync(string cultureName, string resourceName)
    {
        var staticTexts = await LocalizationTextCatalog.GetAsync(cultureName);
        var overrides = (await LocalizationTextManager.GetListAsync(new LocalizationTextCreateFilteredQueryArgs
        {
            ResourceName = resourceName,
            CultureName = cultureName
        })).Value;

        var hostOverrides = new Dictionary<(string ResourceName, string Key), string>();
        var tenantOverrides = new Dictionary<(string ResourceName, string Key), string>();

        foreach (var entity in overrides)
        {
            // Entities with a TenantId count as tenant overrides and the rest as host overrides.
            // When two entities share a scope, resource and key, the later one in the list
            // replaces the earlier one.
            var target = entity.TenantId.HasValue ? tenantOverrides : hostOverrides;
            target[(entity.ResourceName, entity.Key)] = entity.Value;
        }

        var rows = new List<LocalizationTextDto>();
        // Tracks the (resource, key) pairs already emitted. A key with both a shipped text and
        // overrides, or with both a host and a tenant override, therefore yields a single row.
        var usedKeys = new HashSet<(string ResourceName, string Key)>();

        foreach (var staticText in staticTexts)
        {
            // The catalog returns texts for every resource, so the resource filter is applied
            // here, and a blank name keeps them all.
            if (!string.IsNullOrWhiteSpace(resourceName) && staticText.ResourceName != resourceName)
            {
                continue;
            }

            usedKeys.Add((staticText.ResourceName, staticText.Key));
            rows.Add(CreateRow(staticText.ResourceName, cultureName, staticText.Key, staticText.Value, hostOverrides, tenantOverrides));
        }

        foreach (var entity in overrides)
        {
            if (usedKeys.Contains((entity.ResourceName, entity.Key)))
            {
                continue;
            }

            usedKeys.Add((entity.ResourceName, entity.Key));
            // Override-only keys have no shipped text, so the key itself is passed as the default
            // value.
            rows.Add(CreateRow(entity.ResourceName, cultureName, entity.Key, entity.Key, hostOverrides, tenantOverrides));
        }

        return rows;
    }

    private static LocalizationTextDto CreateRow(
        string resourceName,
        string cultureName,
        string key,
        string defaultValue,
        IReadOnlyDictionary<(string ResourceName, string Key), string> hostOverrides,
        IReadOnlyDictionary<(string ResourceName, string Key), string> tenantOverrides)
    {
        // A tenant override wins over a host override. Example: tenant "Hi", host "Hello" and
        // default "Hey" give an override and effective value of "Hi" with scope Tenant. With no
        // overrides the effective value is "Hey" and the scope is null.
        var tenantOverride = tenantOverrides.GetOrDefault((resourceName, key));
        var hostOverride = hostOverrides.GetOrDefault((resourceName, key));
        var overrideValue = tenantOverride ?? hostOverride;
        var overrideScope = tenantOverride != null
            ? LocalizationTextScope.Tenant
            : hostOverride != null ? LocalizationTextScope.Host : (LocalizationTextScope?)null;

        // A row is flagged as a missing translation only when no override exists and the default
        // value equals the key.
        return new LocalizationTextDto
        {
            ResourceName = resourceName,
            CultureName = cultureName,
            Key = key,
            DefaultValue = defaultValue,
            OverrideValue = overrideValue,
            EffectiveValue = overrideValue ?? defaultValue,
            OverrideScope = overrideScope,
            IsMissingTranslation = overrideValue == null && defaultValue == key
        };
    }

    /// <summary>
    /// The filters combine with AND. Key and Value are trimmed and matched as case-insensitive
    /// substrings, and Value matches either the effective or the default value. Null flags and a
    /// null scope leave the rows unfiltered.
    /// </summary>
    private static List<LocalizationTextDto> Filter(List<LocalizationTextDto> rows, LocalizationTextGetListDto input)
    {
        IEnumerable<LocalizationTextDto> query = rows;

        if (!string.IsNullOrWhiteSpace(input.Key))
        {
            var key = input.Key.Trim();
            query = query.Where(x => x.Key.Contains(key, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(input.Value))
        {
            var value = input.Value.Trim();
            query = query.Where(x => x.EffectiveValue.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                                     x.DefaultValue.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        if (input.OnlyOverridden.GetValueOrDefault())
        {
            query = query.Where(x => x.IsOverridden);
        }

        if (input.OnlyMissingTranslation.GetValueOrDefault())
        {
            query = query.Where(x => x.IsMissingTranslation);
        }

        if (input.OverrideScope.HasValue)
        {
            // Rows without an override have a null scope, so any scope filter also drops them.
            query = query.Where(x => x.OverrideScope == input.OverrideScope.Value);
        }

        return query.ToList();
    }

    /// <summary>
    /// The first space-separated word picks the field, case-insensitively, and any text ending in
    /// "desc" reverses the order. Example: "EffectiveValue DESC" sorts by effective value
    /// descending. A null or unrecognised field sorts by Key.
    /// </summary>
    private static IEnumerable<LocalizationTextDto> Sort(List<LocalizationTextDto> rows, string sorting)
    {
        var descending = sorting?.Trim().EndsWith("desc", StringComparison.OrdinalIgnoreCase) == true;
        var field = sorting?.Trim().Split(' ').FirstOrDefault()?.ToLowerInvariant();

        Func<LocalizationTextDto, string> keySelector = field switch
        {
            "resourcename" => x => x.ResourceName,
            "effectivevalue" => x => x.EffectiveValue,
            "defaultvalue" => x => x.DefaultValue,
            _ => x => x.Key
        };

        // Ties are broken by resource name in the same direction, since one key can appear under
        // several resources.
        return descending
            ? rows.OrderByDescending(keySelector).ThenByDescending(x => x.ResourceName)
            : rows.OrderBy(keySelector).ThenBy(x => x.ResourceName);
    }
}
