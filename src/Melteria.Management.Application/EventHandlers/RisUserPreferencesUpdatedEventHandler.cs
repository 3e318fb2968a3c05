/*
 * Applies RIS user preferences from a distributed event as if the named user had made the change.
 * The current principal is switched to the event's user id, and a logging scope is opened. The
 * preferences are then handed to the settings application service, which acts on that temporary
 * principal. Begin, success and end are logged. Any exception is logged as critical and rethrown.
 */
using Melteria.Management.EventArgs;
using Melteria.Management.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Security.Claims;

namespace Melteria.Management.EventHandlers;

public class RisUserPreferencesUpdatedEventHandler
    : IDistributedEventHandler<RisUserPreferencesUpdatedEto>,
        ITransientDependency
{
    private readonly ISettingsAppService SettingAppService;

    private ILogger<RisUserPreferencesUpdatedEventHandler> Logger { get; set; }

    private ICurrentPrincipalAccessor CurrentPrincipalAccessor { get; }

    public RisUserPreferencesUpdatedEventHandler(ISettingsAppService settingAppService, ILogger<RisUserPreferencesUpdatedEventHandler> logger, ICurrentPrincipalAccessor currentPrincipalAccessor)
    {
        SettingAppService = settingAppService;
        Logger = logger;
        CurrentPrincipalAccessor = currentPrincipalAccessor;
    }

    public async Task HandleEventAsync(RisUserPreferencesUpdatedEto eventData)
    {
        try
        {
            // Switching the principal makes the settings service, which works on the current user,
            // apply the preferences to eventData.UserId. The switch is undone when the block
            // exits.
            using (CurrentPrincipalAccessor.Change(eventData.UserId))
            using (Logger.BeginScope(GetScopeInformation(eventData.UserId)))
            {
                Logger.LogInformation("RisUserPreferencesUpdatedEventHandler Begin, Service : {service}, Method : {method}", nameof(RisUserPreferencesUpdatedEventHandler), "HandleEventAsync");

                // The preferences object is passed through unchanged. How it is split into stored
                // settings is left to the settings service.
                await SettingAppService.SetRisUserPreferencesAsync(eventData.Preferences);

                Logger.LogInformation("Ris User Preferences Updated Successfully, Servive: {service}, Method: {method}", nameof(RisUserPreferencesUpdatedEventHandler), "HandleEventAsync");

                Logger.LogInformation("RisUserPreferencesUpdatedEventHandler End, Service : {service}, Method : {method}", nameof(RisUserPreferencesUpdatedEventHandler), "HandleEventAsync");
            }
        }
        catch (Exception ex)
        {
            // A failure is logged with its message and then rethrown, so the event is not treated
            // as handled.
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(RisUserPreferencesUpdatedEventHandler), "HandleEventAsync");
            throw;
        }
    }

    private Dictionary<string, string> GetScopeInformation(Guid userId)
    {
        // Each call gets a fresh correlation id, alongside the user id the event targets.
        return new()
        {
            { "HandlerName", nameof(RisUserPreferencesUpdatedEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "UserId", userId.ToString() }
        };
    }
}
