/*
 * Writes a tenant's distribution settings from a distributed event, replacing the three stored
 * values each time. The tenant is switched to the event's tenant before the logging scope opens,
 * so each SetForCurrentTenantAsync call writes to that tenant. Missing or non-positive values are
 * stored as empty strings. There is no try/catch, so a failed write propagates straight to the
 * event bus.
 */
using Melteria.Management.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;

namespace Melteria.Management.EventHandlers;

/// <summary>
/// Handles <see cref="DistributionSettingsUpdatedEto"/> (tenant-wide distribution
/// configuration overwrite).
/// </summary>
public sealed class DistributionSettingsUpdatedEventHandler
    : IDistributedEventHandler<DistributionSettingsUpdatedEto>,
        ITransientDependency
{
    private readonly ISettingManager SettingManager;

    private ILogger<DistributionSettingsUpdatedEventHandler> Logger { get; set; }
    private ICurrentTenant CurrentTenant { get; }

    public DistributionSettingsUpdatedEventHandler(
        ICurrentTenant currentTenant,
        ISettingManager settingManager,
        ILogger<DistributionSettingsUpdatedEventHandler> logger)
    {
        CurrentTenant = currentTenant;
        SettingManager = settingManager;
        Logger = logger;
    }

    public async Task HandleEventAsync(DistributionSettingsUpdatedEto eventData)
    {
        // All three writes below target the tenant from the event, because the setting manager
        // resolves the current tenant from this switch.
        using (CurrentTenant.Change(eventData.TenantId))
        using (Logger.BeginScope(GetScopeInformation(eventData.TenantId)))
        {
            // The value is stored as its string form. The three keys are written one after
            // another, not as a single operation.
            await SettingManager.SetForCurrentTenantAsync(
                "Pacs.Distribution.Enabled",
                eventData.Enabled.ToString());

            // The "is > 0" pattern fails for both null and non-positive values. For example, 24 is
            // stored as "24", while 0, -5 or null are each stored as "".
            await SettingManager.SetForCurrentTenantAsync(
                "Pacs.Distribution.DefaultTatHours",
                eventData.DefaultTatHours is > 0
                    ? eventData.DefaultTatHours.Value.ToString()
                    : "");

            // A null list of user ids is stored as an empty string, so the setting is cleared
            // rather than left at its old value.
            await SettingManager.SetForCurrentTenantAsync(
                "Pacs.Distribution.HuntGroupUserIds",
                eventData.HuntGroupUserIds ?? "");
        }
    }

    /// <summary>
    /// A null tenant id is logged as an empty string in the scope.
    /// </summary>
    private static Dictionary<string, string> GetScopeInformation(Guid? tenantId)
    {
        return new Dictionary<string, string>
        {
            { "HandlerName", nameof(DistributionSettingsUpdatedEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "TenantId", tenantId?.ToString() ?? string.Empty }
        };
    }
}
