/*
 * Contract of notification configuration: read and save the switches per notification, handler
 * type and user reference type, test one such triple, and get or set a master switch.
 */
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationConfiguration.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.NotificationConfiguration;

public interface INotificationConfigurationAppService : IApplicationService
{
    Task<List<NotificationDefinitionWithConfigDto>> GetAllWithConfigurationsAsync();
    Task SaveConfigurationAsync(SaveNotificationConfigurationDto input);
    Task<bool> IsEnabledAsync(string notificationName, NotificationHandlerType handlerType, UserReferenceType userReferenceType);
    Task<bool> GetMasterEnabledAsync();
    Task SetMasterEnabledAsync(bool isEnabled);
}
