namespace Melteria.Management.LocalizationText;

public interface ILocalizationTextCatalog
{
    Task<IReadOnlyList<StaticLocalizationText>> GetAsync(string cultureName);
    IReadOnlyList<string> GetResourceNames();
}
