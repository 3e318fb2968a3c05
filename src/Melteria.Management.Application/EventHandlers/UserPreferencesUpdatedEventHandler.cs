/*
 * Applies PACS user preferences from a distributed event on behalf of the user named in it. The
 * current principal is swapped to the event's user id, and a logging scope keyed by that id is
 * opened. The preferences are forwarded to the settings application service, which works on that
 * swapped principal. Begin, success and end messages are logged in order. Any exception is logged
 * as critical and rethrown.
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
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Melteria.Management.EventHandlers;

public class UserPreferencesUpdatedEventHandler
    : IDistributedEventHandler<UserPreferencesUpdatedEto>,
        ITransientDependency
{
    private readonly ICurrentPrincipalAccessor CurrentPrincipalAccessor;
    private readonly ICurrentTenant CurrentTenant;
    private readonly IAbpLazyServiceProvider LazyServiceProvider;
    private readonly ISettingsAppService SettingAppService;
    private ILogger<UserPreferencesUpdatedEventHandler> Logger { get; set; }
    public UserPreferencesUpdatedEventHandler(
        ICurrentTenant currentTenant, 
        ICurrentPrincipalAccessor currentPrincipalAccessor,
        IAbpLazyServiceProvider lazyServiceProvider,
        ISettingsAppService settingAppService,
        ILogger<UserPreferencesUpdatedEventHandler> logger)
    {
        CurrentTenant = currentTenant;
        CurrentPrincipalAccessor = currentPrincipalAccessor;
        LazyServiceProvider = lazyServiceProvider;
        SettingAppService = settingAppService;
        Logger = logger;
    }

    public async Task HandleEventAsync(UserPreferencesUpdatedEto eventData)
    {
        try
        {

            // The principal switch must surround the service call, because the service reads the
            // current user to decide whose preferences it updates. The tenant is not switched
            // here.
            using (CurrentPrincipalAccessor.Change(eventData.UserId))
            using (Logger.BeginScope(GetScopeInformation(eventData.UserId)))
            {
                Logger.LogInformation("UserPreferencesUpdatedEventHandler Begin, Service : {service}, Method : {method}", nameof(UserPreferencesUpdatedEventHandler), "HandleEventAsync");

                // The call is awaited inside the using blocks, so the switched principal stays in
                // force for the whole asynchronous operation.
                await SettingAppService.SetPacsUserPreferencesAsync(eventData.Preferences);

                Logger.LogInformation("User Preferences Updated Successfully, Servive: {service}, Method: {method}", nameof(UserPreferencesUpdatedEventHandler), "HandleEventAsync");

                Logger.LogInformation("UserPreferencesUpdatedEventHandler End, Service : {service}, Method : {method}", nameof(UserPreferencesUpdatedEventHandler), "HandleEventAsync");
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with the handler and method names, then rethrown so the
            // event bus sees the failure.
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(UserPreferencesUpdatedEventHandler), "HandleEventAsync");
            throw;
        }
    }

    private Dictionary<string, string> GetScopeInformation(Guid userId)
    {
        // The scope carries the handler name, a new correlation id for each call, and the user id
        // taken from the event.
        return new()
        {
            { "HandlerName", nameof(UserPreferencesUpdatedEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "UserId", userId.ToString() }
        };
    }
}
