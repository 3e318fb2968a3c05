/*
 * Extension methods copy the save and reset request DTOs field by field into the argument objects
 * the localization text manager accepts. The reset mapping carries only the scope, resource,
 * culture and key, with no value.
 */
using LocalizationTextEntity = Melteria.Management.Domain.LocalizationText.LocalizationText;
using Melteria.Management.Args.LocalizationText;

namespace Melteria.Management.LocalizationText;

public static class LocalizationTextMapper
{
    public static SaveLocalizationTextArgs ToSaveLocalizationTextArgs(this SaveLocalizationTextDto source)
    {
        return new SaveLocalizationTextArgs
        {
            Scope = source.Scope,
            ResourceName = source.ResourceName,
            CultureName = source.CultureName,
            Key = source.Key,
            Value = source.Value
        };
    }

    public static ResetLocalizationTextArgs ToResetLocalizationTextArgs(this ResetLocalizationTextDto source)
    {
        return new ResetLocalizationTextArgs
        {
            Scope = source.Scope,
            ResourceName = source.ResourceName,
            CultureName = source.CultureName,
            Key = source.Key
        };
    }
}
