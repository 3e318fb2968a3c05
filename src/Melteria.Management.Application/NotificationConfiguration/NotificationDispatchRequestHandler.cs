using Dignite.Abp.Notifications;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>
/// Consumes dispatch requests published by other services and dispatches them through
/// this service's configuration-driven <see cref="NotificationDispatchService"/>.
/// <para>
/// Establishes the tenant ambient context from the request (the distributed event carries
/// <see cref="NotificationDispatchRequestEto.TenantId"/>), then dispatches, so a remote
/// caller gets per-tenant routing, not just the host's defaults.
/// </para>
/// </summary>
public class NotificationDispatchRequestHandler
    : IDistributedEventHandler<NotificationDispatchRequestEto>, ITransientDependency
{
    private readonly INotificationDispatchService _dispatchService;
    private readonly RemoteNotificationDefaults _remoteNotificationDefaults;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    private readonly ILogger<NotificationDispatchRequestHandler> _logger;

    public NotificationDispatchRequestHandler(
        INotificationDispatchService dispatchService,
        RemoteNotificationDefaults remoteNotificationDefaults,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        ILogger<NotificationDispatchRequestHandler> logger)
    {
        _dispatchService = dispatchService;
        _remoteNotificationDefaults = remoteNotificationDefaults;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _logger = logger;
    }

    public async Task HandleEventAsync(NotificationDispatchRequestEto eventData)
    {
        _logger.LogInformation(
            "Received dispatch request for {NotificationName} (Tenant: {TenantId})",
            eventData.NotificationName,
            eventData.TenantId);

        // The background event carries the tenant id explicitly; restore the ambient
        // context from it for the duration of the dispatch.
        var tenantName = eventData.TenantId is null
            ? null
            : (await _tenantStore.FindAsync(eventData.TenantId.Value))?.Name;

        using (_currentTenant.Change(eventData.TenantId, tenantName))
        {
            // Lazy auto-init: seed the realtime defaults for this tenant the first
            // time a remote notification fires (no-op once they exist).
            await _remoteNotificationDefaults.EnsureAsync(eventData.NotificationName);

            var data = new NotificationData();
            foreach (var property in eventData.Properties)
            {
                data.Properties[property.Key] = property.Value;
            }

            await _dispatchService.DispatchAsync(
                eventData.NotificationName,
                data,
                entityIdentifier: null,
                severity: eventData.Severity);
        }
    }
}
