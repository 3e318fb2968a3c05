/*
 * Queries notification configurations through the entity's queryable, adding lookups by name and
 * by name, handler type and user reference type. Each method materializes its results with one
 * database query.
 */
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationConfiguration;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Management.EntityFrameworkCore.NotificationConfiguration;

public class EfCoreNotificationConfigurationRepository
    : EfCoreRepository<NotificationConfigurationEntity, Guid>, INotificationConfigurationRepository
{
    public async Task<List<NotificationConfigurationEntity>> GetAllAsync()
    {
        return await (await GetQueryableAsync()).ToListAsync();
    }

    public async Task<List<NotificationConfigurationEntity>> GetAllEnabledByNotificationNameAsync(string notificationName)
    {
        // Only enabled rows whose name matches exactly.
        return await (await GetQueryableAsync())
            .Where(x => x.NotificationName == notificationName && x.IsEnabled)
            .ToListAsync();
    }

    /// <summary>
    /// Unlike GetAllEnabledByNotificationNameAsync, this includes disabled rows.
    /// </summary>
    public async Task<List<NotificationConfigurationEntity>> GetListByNotificationNameAsync(string notificationName)
    {
        return await (await GetQueryableAsync())
            .Where(x => x.NotificationName == notificationName)
            .ToListAsync();
    }

    public async Task<NotificationConfigurationEntity> FindAsync(
        string notificationName, NotificationHandlerType handlerType, UserReferenceType userReferenceType)
    {
        // Returns null when no row matches all three values. No ordering is applied to choose
        // among several matches.
        return await (await GetQueryableAsync())
            .FirstOrDefaultAsync(x => x.NotificationName == notificationName
                                      && x.HandlerType == handlerType
                                      && x.UserReferenceType == userReferenceType);
    }
}
