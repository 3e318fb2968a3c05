/*
 * Stores a user's studies grid state from a distributed event under a single per-user setting. The
 * principal is switched to the event's user first, so SetForCurrentUserAsync writes for that user
 * rather than for whoever is ambient. A null state is ignored. Errors are not caught here.
 */
using Melteria.Management.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.SettingManagement;
using Volo.Abp.Security.Claims;

namespace Melteria.Management.EventHandlers;

public sealed class StudiesGridStateUpdatedEventHandler
    : IDistributedEventHandler<StudiesGridStateUpdatedEto>,
        ITransientDependency
{
    private readonly ISettingManager SettingManager;

    private ILogger<StudiesGridStateUpdatedEventHandler> Logger { get; set; }

    private ICurrentPrincipalAccessor CurrentPrincipalAccessor { get; }

    public StudiesGridStateUpdatedEventHandler(ICurrentPrincipalAccessor currentPrincipalAccessor, ISettingManager settingManager, ILogger<StudiesGridStateUpdatedEventHandler> logger)
    {
        CurrentPrincipalAccessor = currentPrincipalAccessor;
        SettingManager = settingManager;
        Logger = logger;
    }

    public async Task HandleEventAsync(StudiesGridStateUpdatedEto eventData)
    {
        // Both the principal switch and the logging scope wrap the whole body, so the early return
        // below still disposes them.
        using (CurrentPrincipalAccessor.Change(eventData.UserId))
        using (Logger.BeginScope(GetScopeInformation(eventData.UserId)))
        {
            // A null state leaves the stored setting as it was, instead of clearing it.
            if (eventData.StudiesGridState == null)
            {
                return;
            }
            // The state is stored as the string the event carries.
            await SettingManager.SetForCurrentUserAsync("Pacs.StudiesGridState", eventData.StudiesGridState);
        }
    }

    private static Dictionary<string, string> GetScopeInformation(Guid userId)
    {
        return new()
        {
            { "HandlerName", nameof(StudiesGridStateUpdatedEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "UserId", userId.ToString() }
        };
    }
}
