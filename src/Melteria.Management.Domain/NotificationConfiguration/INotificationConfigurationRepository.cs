/*
 * Repository contract for notification configurations: every row, the enabled rows of a name, all
 * rows of a name, and the single row of a name, handler type and user reference type.
 */
using Dignite.Abp.Notifications;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Management.NotificationConfiguration;

public interface INotificationConfigurationRepository : IRepository<NotificationConfigurationEntity, Guid>
{
    Task<List<NotificationConfigurationEntity>> GetAllAsync();
    Task<List<NotificationConfigurationEntity>> GetAllEnabledByNotificationNameAsync(string notificationName);
    Task<List<NotificationConfigurationEntity>> GetListByNotificationNameAsync(string notificationName);
    Task<NotificationConfigurationEntity> FindAsync(string notificationName, NotificationHandlerType handlerType, UserReferenceType userReferenceType);
}
