using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationTemplateManagement;

public enum PlaceholderSource
{
    System = 0,
    User = 1,
    UserDataContributor = 2,
    NotificationConfigurator = 3
}

/// <summary>A {Key} that a notification template can use; for every handler type when none are named.</summary>
public record PlaceholderInfo(
    string Key,
    string Description,
    PlaceholderSource Source,
    string DataType,
    string SampleValue,
    NotificationHandlerType[] AvailableForHandlers = null);

public interface INotificationPlaceholderRegistry
{
    Task<List<PlaceholderInfo>> GetPlaceholdersAsync(string notificationName, NotificationHandlerType handlerType);
}
