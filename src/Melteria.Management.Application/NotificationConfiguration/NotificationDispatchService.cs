using Dignite.Abp.Notifications;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>
/// Main notification dispatch service that uses configuration to determine
/// how and to whom notifications should be sent.
/// </summary>
public class NotificationDispatchService : INotificationDispatchService, ITransientDependency
{
    private readonly INotificationPublisher _publisher;
    private readonly INotificationConfigurationRepository _configRepository;
    private readonly IDistributedCache<DispatchConfigurationCacheItem> _cache;
    private readonly ICurrentTenant _currentTenant;
    private readonly ISettingProvider _settingProvider;
    private readonly ILogger<NotificationDispatchService> _logger;

    public NotificationDispatchService(
        INotificationPublisher publisher,
        INotificationConfigurationRepository configRepository,
        IDistributedCache<DispatchConfigurationCacheItem> cache,
        ICurrentTenant currentTenant,
        ISettingProvider settingProvider,
        ILogger<NotificationDispatchService> logger)
    {
        _publisher = publisher;
        _configRepository = configRepository;
        _cache = cache;
        _currentTenant = currentTenant;
        _settingProvider = settingProvider;
        _logger = logger;
    }

    public async Task DispatchAsync(
        string notificationName,
        NotificationData data,
        NotificationEntityIdentifier entityIdentifier = null,
        NotificationSeverity severity = NotificationSeverity.Info)
    {
        // 1. CHECK MASTER SWITCH
        var isMasterEnabled = await _settingProvider.GetAsync<bool>(
            "Notification.MasterEnabled");

        if (!isMasterEnabled)
        {
            _logger.LogDebug(
                "Notifications are disabled at the tenant level. Skipping {NotificationName}.",
                notificationName);
            return;
        }

        // 2. GET CONFIGURATIONS FROM CACHE (or query DB)
        var configs = await GetEnabledConfigsCachedAsync(notificationName);

        if (configs.Count == 0)
        {
            _logger.LogDebug(
                "No configuration found for notification {NotificationName}. Notification will not be dispatched.",
                notificationName);
            return;
        }

        // 3. COLLECT UNIQUE (UserId, HandlerType) PAIRS
        // IMPORTANT: This ensures duplicate removal BEFORE sending
        var userHandlerPairs = new HashSet<(Guid UserId, NotificationHandlerType HandlerType)>();

        foreach (var config in configs)
        {
            var userId = GetUserIdFromData(config.UserReferenceType, data);

            if (!userId.HasValue)
            {
                _logger.LogDebug(
                    "Skipping {UserRefType} for {NotificationName} - userId not available in Properties",
                    config.UserReferenceType, notificationName);
                continue;
            }

            // HashSet automatically deduplicates based on (UserId, HandlerType)
            userHandlerPairs.Add((userId.Value, config.HandlerType));
        }

        // 4. PUBLISH NOTIFICATIONS - Each user receives each handler type ONLY ONCE
        // Even if doctor exists in both PatientBookingMade.toAssignedDoctor AND PatientBookingMade.toRelatedPartyDoctor
        foreach (var (userId, handlerType) in userHandlerPairs)
        {
            // Create a clone of data with the specific handler type
            var notificationData = CloneWithHandlerType(data, handlerType);

            // IMPORTANT: (UserId, HandlerType) is guaranteed unique by HashSet
            await _publisher.PublishAsync(
                notificationName,
                notificationData,
                entityIdentifier,
                severity,
                [userId]);

            _logger.LogInformation(
                "Dispatched {NotificationName} to user {UserId} via {HandlerType}",
                notificationName, userId, handlerType);
        }
    }

    /// <summary>
    /// Gets enabled configurations from cache or database.
    /// </summary>
    private async Task<List<DispatchConfigurationEntry>> GetEnabledConfigsCachedAsync(string notificationName)
    {
        var cacheKey = $"DispatchConfig:{_currentTenant.Id}:{notificationName}";

        var item = await _cache.GetOrAddAsync(
            cacheKey,
            async () =>
            {
                var configs = await _configRepository
                    .GetAllEnabledByNotificationNameAsync(notificationName);

                return new DispatchConfigurationCacheItem
                {
                    Entries = configs.Select(c => new DispatchConfigurationEntry
                    {
                        HandlerType = c.HandlerType,
                        UserReferenceType = c.UserReferenceType
                    }).ToList()
                };
            },
            () => new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(30)
            });

        return item?.Entries ?? [];
    }

    /// <summary>
    /// Gets the user ID from notification data based on UserReferenceType.
    /// </summary>
    private Guid? GetUserIdFromData(UserReferenceType userReferenceType, NotificationData data)
    {
        // Map UserReferenceType to property name using the standard mapping
        var propertyName = UserReferenceTypeMapping.GetPropertyName(userReferenceType);
        if (string.IsNullOrEmpty(propertyName))
        {
            return null;
        }

        // Read the UserId from the notification's Properties dictionary
        if (!data.Properties.TryGetValue(propertyName, out var value))
        {
            return null;
        }

        if (value is null)
        {
            return null;
        }

        // Handle Guid type directly
        if (value is Guid guidValue)
        {
            return guidValue;
        }

        // Handle string representation of Guid
        if (Guid.TryParse(value.ToString(), out var parsedGuid))
        {
            return parsedGuid;
        }

        _logger.LogWarning(
            "Could not parse {PropertyName} value '{Value}' as Guid",
            propertyName, value);

        return null;
    }

    /// <summary>
    /// Creates a copy of NotificationData with the specified handler type.
    /// </summary>
    private NotificationData CloneWithHandlerType(
        NotificationData original,
        NotificationHandlerType handlerType)
    {
        var clone = new NotificationData();

        // Copy all properties
        foreach (var prop in original.Properties)
        {
            clone.Properties[prop.Key] = prop.Value;
        }

        // Set the specific handler type for this notification
        clone.NotificationHandlerType = handlerType;

        return clone;
    }
}
