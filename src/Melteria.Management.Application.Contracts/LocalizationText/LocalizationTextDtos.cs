/*
 * Localization text shapes. One DTO reports a key in a culture with its static, override and
 * effective values. The list query filters by address parts, value, override scope and two flags.
 * Get, Save and Reset each address one key, and Save and Reset also name the scope.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.LocalizationText;

/// <summary>A key of a resource in a culture: its static text, the override that applies and the text shown.</summary>
public class LocalizationTextDto
{
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
    public string DefaultValue { get; set; }
    public string OverrideValue { get; set; }
    public string EffectiveValue { get; set; }
    public LocalizationTextScope? OverrideScope { get; set; }
    public bool IsMissingTranslation { get; set; }
    /// <summary>
    /// Derived from OverrideValue alone: any non-null override counts, even an empty string. With
    /// no setter, it cannot be set from input.
    /// </summary>
    public bool IsOverridden => OverrideValue != null;
}

public class LocalizationTextGetListDto : PagedAndSortedResultRequestDto
{
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public bool? OnlyOverridden { get; set; }
    public bool? OnlyMissingTranslation { get; set; }
    public LocalizationTextScope? OverrideScope { get; set; }
}

public class GetLocalizationTextDto
{
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
}

public record LocalizationCultureDto(string CultureName, string DisplayName);

public class SaveLocalizationTextDto
{
    public LocalizationTextScope Scope { get; set; }
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
}

public class ResetLocalizationTextDto
{
    public LocalizationTextScope Scope { get; set; }
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
}
