using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AbpExt.WhatsApp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Refit;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.TenantManagement;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Melteria.Management.Notifications;

/// <summary>
/// Host-resident background worker that proactively detects a WhatsApp instance going
/// offline. Every minute, for every tenant (plus the host) that has the monitor enabled with a
/// configured instance, it probes the instance's REST Connection State and tracks consecutive
/// misses; once a non-open reading has persisted across <see cref="DownPollsBeforeAlert"/>
/// polls, it raises an immediate alert through <see cref="IWhatsAppDisconnectedNotifier"/>.
/// The alert fires once per down-incident (deduped via the persisted state) and the state
/// resets on recovery, so a later outage alerts again.
/// </summary>
public class WhatsAppConnectionMonitorWorker : AsyncPeriodicBackgroundWorkerBase, ITransientDependency
{
    private const int PollPeriodMilliseconds = 60_000;

    /// <summary>
    /// Consecutive non-open readings required before alerting, so a single non-open reading
    /// never pages anyone.
    /// </summary>
    private const int DownPollsBeforeAlert = 2;

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    public WhatsAppConnectionMonitorWorker(
        AbpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        Timer.Period = PollPeriodMilliseconds;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        using var scope = workerContext.ServiceProvider.CreateScope();

        var tenantIds = await GetTenantIdsAsync(scope);

        foreach (var tenantId in tenantIds)
        {
            try
            {
                await PollTenantAsync(scope, tenantId);
            }
            catch (Exception ex)
            {
                scope.ServiceProvider.GetRequiredService<ILogger<WhatsAppConnectionMonitorWorker>>()
                    .LogError(ex, "WhatsApp connection poll failed for tenant {TenantId}", tenantId);
            }
        }
    }

    private static async Task<List<Guid?>> GetTenantIdsAsync(IServiceScope scope)
    {
        var tenantIds = new List<Guid?> { null }; // null = host

        var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        using (var uow = unitOfWorkManager.Begin(requiresNew: true))
        {
            var tenantRepository = scope.ServiceProvider.GetRequiredService<ITenantRepository>();
            var tenants = await tenantRepository.GetListAsync();
            tenantIds.AddRange(tenants.Select(t => (Guid?)t.Id));
            await uow.CompleteAsync();
        }

        return tenantIds;
    }

    private static async Task PollTenantAsync(IServiceScope scope, Guid? tenantId)
    {
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<WhatsAppConnectionMonitorWorker>>();
        var currentTenant = scope.ServiceProvider.GetRequiredService<ICurrentTenant>();

        using (currentTenant.Change(tenantId))
        {
            var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            using (var uow = unitOfWorkManager.Begin(requiresNew: true))
            {
                var settingProvider = scope.ServiceProvider.GetRequiredService<ISettingProvider>();

                if (!await settingProvider.GetAsync<bool>("WhatsApp.ConnectionMonitorEnabled"))
                    return;

                var baseUrl = await settingProvider.GetOrNullAsync("WhatsApp.WaApiBaseUrl");
                var instanceName = await settingProvider.GetOrNullAsync("WhatsApp.WaApiInstanceName");
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(instanceName))
                    return;

                var (isConnected, state) = await ProbeAsync(scope, instanceName, logger);

                var cache = scope.ServiceProvider
                    .GetRequiredService<IDistributedCache<WhatsAppConnectionStateCacheItem>>();
                var cacheKey = WhatsAppConnectionStateCacheItem.CalculateKey(tenantId);
                var previous = await cache.GetAsync(cacheKey);

                var current = new WhatsAppConnectionStateCacheItem
                {
                    IsConnected = isConnected,
                    // open → running streak resets; otherwise carry the streak forward.
                    ConsecutiveDownPolls = isConnected
                        ? 0
                        : (previous?.ConsecutiveDownPolls ?? 0) + 1,
                    // keeps the alert latch while the instance stays down; an open reading clears it.
                    Alerted = !isConnected && (previous?.Alerted ?? false)
                };

                if (!current.Alerted && current.ConsecutiveDownPolls >= DownPollsBeforeAlert)
                {
                    await scope.ServiceProvider.GetRequiredService<IWhatsAppDisconnectedNotifier>()
                        .NotifyAsync(instanceName, state);
                    current.Alerted = true;
                }

                await uow.CompleteAsync();

                await cache.SetAsync(cacheKey, current);
            }
        }
    }

    /// <summary>
    /// One REST snapshot read. A throw (timeout / transport) and a non-open
    /// state are the same condition for alerting purposes — an instance that cannot be
    /// confirmed open is treated as down.
    /// </summary>
    private static async Task<(bool IsConnected, string State)> ProbeAsync(
        IServiceScope scope,
        string instanceName,
        ILogger logger)
    {
        try
        {
            using var cts = new CancellationTokenSource(ProbeTimeout);
            var response = await scope.ServiceProvider.GetRequiredService<IEvolutionProxy>()
                .GetConnectionStateAsync(instanceName, cts.Token);

            if (!response.IsSuccessStatusCode)
                return (false, $"HTTP {(int)response.StatusCode}");

            var state = response.Content?.instance?.state;

            return (
                string.Equals(state, "open", StringComparison.OrdinalIgnoreCase),
                string.IsNullOrWhiteSpace(state) ? "unknown" : state!);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Could not read the WhatsApp connection state for instance {InstanceName}",
                instanceName);

            return (false, "unreachable");
        }
    }
}
