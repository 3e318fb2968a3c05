using Dignite.Abp.Notifications;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.NotificationConfiguration;

using Dignite.Abp.NotificationCenter;

/// <summary>
/// Lazily seeds the realtime notification defaults for a remote notification the
/// FIRST time it is dispatched for a tenant — no seeder or deploy step needed.
/// <para>
/// A notification that originates in another service (e.g. <c>Ris.Order.PortalSendSucceeded</c>)
/// is forwarded here as a distributed event. On its first dispatch this service creates:
/// </para>
/// <list type="bullet">
/// <item><description>one realtime <see cref="NotificationTemplate"/>;</description></item>
/// <item><description>one <see cref="NotificationConfigurationEntity"/> routing it to the
/// connected doctor.</description></item>
/// </list>
/// <para>
/// Idempotent: each part is created only if absent. Both inserts are saved immediately, so
/// they are visible to the dispatcher that runs right after. Runs inside the event handler's
/// ambient tenant context.
/// </para>
/// </summary>
public class RemoteNotificationDefaults : ITransientDependency
{
    private readonly INotificationConfigurationRepository _configurationRepository;
    private readonly IRepository<NotificationTemplate, Guid> _templateRepository;
    private readonly IDistributedCache<DispatchConfigurationCacheItem> _dispatchCache;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;

    public RemoteNotificationDefaults(
        INotificationConfigurationRepository configurationRepository,
        IRepository<NotificationTemplate, Guid> templateRepository,
        IDistributedCache<DispatchConfigurationCacheItem> dispatchCache,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator)
    {
        _configurationRepository = configurationRepository;
        _templateRepository = templateRepository;
        _dispatchCache = dispatchCache;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// Ensures the realtime template + routing config exist for
    /// <paramref name="notificationName"/>. No-op for names without a registered default.
    /// </summary>
    public async Task EnsureAsync(string notificationName)
    {
        if (!PushTemplates.TryGetValue(notificationName, out var content))
        {
            return;
        }

        var handlerType = NotificationHandlerType.RealTimeNotification.ToString();

        if (!await _templateRepository.AnyAsync(t =>
                t.TemplateName == notificationName && t.NotificationType == handlerType))
        {
            await _templateRepository.InsertAsync(new NotificationTemplate(
                _guidGenerator.Create(),
                notificationName,
                notificationName,
                handlerType,
                content,
                priority: 1,
                tenantId: _currentTenant.Id), autoSave: true);
        }

        if ((await _configurationRepository.GetListByNotificationNameAsync(notificationName)).Count == 0)
        {
            await _configurationRepository.InsertAsync(new NotificationConfigurationEntity(
                _guidGenerator.Create(),
                _currentTenant.Id,
                notificationName,
                NotificationHandlerType.RealTimeNotification,
                UserReferenceType.ConnectedDoctor), autoSave: true);

            // The dispatch service caches the (tenant, notificationName) config list with a
            // 30-min absolute expiry. A prior dispatch can have cached an empty list for this
            // name; invalidate it so the newly seeded config is seen immediately.
            await _dispatchCache.RemoveAsync(
                $"DispatchConfig:{_currentTenant.Id}:{notificationName}");
        }
    }

    /// <summary>
    /// Realtime template content per remote notification name. The {Placeholder}s
    /// must match the event's <c>Properties</c> keys. Add an entry here when introducing
    /// a new notification raised by another service.
    /// </summary>
    private static readonly Dictionary<string, string> PushTemplates = new()
    {
        ["Ris.Order.PortalSendSucceeded"] =
            "{PatientName} ({PatientCode}) - {ServiceName}: sent to the patient portal.\n" +
            "تم إرسال {ServiceName} للمريض {PatientName} ({PatientCode}) إلى بوابة المريض.",
        ["Ris.Order.PortalSendFailed"] =
            "{PatientName} ({PatientCode}) - {ServiceName}: NOT sent to the patient portal. Reason: {Reason}\n" +
            "لم يتم إرسال {ServiceName} للمريض {PatientName} ({PatientCode}) إلى بوابة المريض. السبب: {Reason}",
    };
}
