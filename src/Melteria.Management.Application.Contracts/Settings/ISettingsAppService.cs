using Volo.Abp.Application.Services;

namespace Melteria.Management.Settings;

/// <summary>The current user's preferences, each kept as a setting of the user (setting name -> value).</summary>
public interface ISettingsAppService : IApplicationService
{
    Task SetRisUserPreferencesAsync(Dictionary<string, string> preferences);
    Task SetPacsUserPreferencesAsync(Dictionary<string, string> preferences);
}
