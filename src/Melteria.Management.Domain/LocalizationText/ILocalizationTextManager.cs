using FluentResults;
using Melteria.Management.Args.LocalizationText;
using LocalizationTextEntity = Melteria.Management.Domain.LocalizationText.LocalizationText;

namespace Melteria.Management.LocalizationText;

public interface ILocalizationTextManager
{
    /// <summary>The host's rows and the current tenant's rows of that resource (every resource when none) and culture.</summary>
    Task<Result<List<LocalizationTextEntity>>> GetListAsync(LocalizationTextCreateFilteredQueryArgs args);

    /// <summary>Inserts or updates the text of the scope (the host, or the current tenant).</summary>
    Task<Result<LocalizationTextEntity>> SaveAsync(SaveLocalizationTextArgs args);

    /// <summary>Deletes the text of the scope, so the next one down (host, then the static text) shows.</summary>
    Task<Result> ResetAsync(ResetLocalizationTextArgs args);
}
