/*
 * Inputs of LocalizationTextManager: the filter picks rows by resource and exact culture, while
 * save and reset each address one key of one resource and culture in the host's or the current
 * tenant's scope.
 */
using Melteria.Management.LocalizationText;

namespace Melteria.Management.Args.LocalizationText;

public class LocalizationTextCreateFilteredQueryArgs
{
    /// <summary>Null or empty: every resource.</summary>
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
}

public class SaveLocalizationTextArgs
{
    public LocalizationTextScope Scope { get; set; }
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
}

public class ResetLocalizationTextArgs
{
    public LocalizationTextScope Scope { get; set; }
    public string ResourceName { get; set; }
    public string CultureName { get; set; }
    public string Key { get; set; }
}
