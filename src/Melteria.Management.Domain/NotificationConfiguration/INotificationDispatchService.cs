using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>Sends a notification to the users and by the handler types that the enabled configurations of its name give.</summary>
public interface INotificationDispatchService
{
    Task DispatchAsync(
        string notificationName,
        NotificationData data,
        NotificationEntityIdentifier entityIdentifier = null,
        NotificationSeverity severity = NotificationSeverity.Info);
}
