/*
 * Notification configuration shapes. Reading gives each notification with, for each supported
 * handler type, a switch per user reference type. Saving sends the same switches as flat rows of
 * handler type, user reference type and flag. Arrays default to empty.
 */
using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationConfiguration.Dtos;

/// <summary>A defined notification with the configuration of each handler type it supports.</summary>
public class NotificationDefinitionWithConfigDto
{
    public string NotificationName { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public NotificationHandlerType[] SupportedHandlerTypes { get; set; } = [];
    public NotificationConfigurationItemDto[] Configurations { get; set; } = [];
}

/// <summary>For one handler type: whether each user reference type receives the notification.</summary>
public class NotificationConfigurationItemDto
{
    public NotificationHandlerType HandlerType { get; set; }
    public UserReferenceTypeConfigDto[] UserReferenceConfigs { get; set; } = [];
}

public class UserReferenceTypeConfigDto
{
    public UserReferenceType UserReferenceType { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>
/// Flat form of the nested read shape. For example, a read item for handler H holding (U, true) is
/// sent back as the single row (H, U, true).
/// </summary>
public class SaveNotificationConfigurationDto
{
    public string NotificationName { get; set; }
    public List<SaveNotificationConfigurationItemDto> Configurations { get; set; } = new();
}

public class SaveNotificationConfigurationItemDto
{
    public NotificationHandlerType HandlerType { get; set; }
    public UserReferenceType UserReferenceType { get; set; }
    public bool IsEnabled { get; set; }
}
