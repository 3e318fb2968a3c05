/*
 * Writes the current user's preferences as user settings, one setting per dictionary entry. Both
 * public calls share one loop, so the entry names alone decide which settings change.
 */
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.SettingManagement;

namespace Melteria.Management.Settings;

/// <summary>Keeps each of the current user's preferences as a setting of that user.</summary>
[Authorize]
public class SettingsAppService : ManagementAppService, ISettingsAppService
{
    private readonly ISettingManager SettingManager;

    public SettingsAppService(ISettingManager settingManager)
    {
        SettingManager = settingManager;
    }

    public Task SetRisUserPreferencesAsync(Dictionary<string, string> preferences)
    {
        return SetForCurrentUserAsync(preferences);
    }

    public Task SetPacsUserPreferencesAsync(Dictionary<string, string> preferences)
    {
        return SetForCurrentUserAsync(preferences);
    }

    private async Task SetForCurrentUserAsync(Dictionary<string, string> preferences)
    {
        // A null dictionary means no writes. Entries are written one at a time, each awaited
        // before the next.
        foreach (var (name, value) in preferences ?? new Dictionary<string, string>())
        {
            await SettingManager.SetForCurrentUserAsync(name, value);
        }
    }
}
