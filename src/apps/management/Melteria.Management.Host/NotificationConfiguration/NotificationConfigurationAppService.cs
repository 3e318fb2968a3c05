/*
 * Administers per-tenant notification channel settings behind a single authorization policy.
 * GetAllWithConfigurationsAsync merges every registered notification definition with its stored
 * rows into a grid of handler type × user reference type flags. SaveConfigurationAsync upserts
 * rows by that pair, then evicts the per-pair enabled cache and the per-notification dispatch
 * cache. IsEnabledAsync answers from the per-pair cache for 30 minutes, falling back to the
 * repository. A separate master switch is read and written as a tenant setting.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationConfiguration.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Guids;
using Volo.Abp.SettingManagement;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>
/// The policy covers every public method, including IsEnabledAsync.
/// </summary>
[Authorize("Management.NotificationConfigurationSettings")]
public class NotificationConfigurationAppService : ManagementAppService, INotificationConfigurationAppService
{
    private readonly INotificationDefinitionManager _definitionManager;
    private readonly INotificationConfigurationRepository _repository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IDistributedCache<NotificationConfigurationCacheItem> _cache;
    private readonly IDistributedCache<DispatchConfigurationCacheItem> _dispatchCache;
    private readonly ISettingManager _settingManager;

    public NotificationConfigurationAppService(
        INotificationDefinitionManager definitionManager,
        INotificationConfigurationRepository repository,
        IGuidGenerator guidGenerator,
        IDistributedCache<NotificationConfigurationCacheItem> cache,
        IDistributedCache<DispatchConfigurationCacheItem> dispatchCache,
        ISettingManager settingManager)
    {
        _definitionManager = definitionManager;
        _repository = repository;
        _guidGenerator = guidGenerator;
        _cache = cache;
        _dispatchCache = dispatchCache;
        _settingManager = settingManager;
    }

    public async Task<List<NotificationDefinitionWithConfigDto>> GetAllWithConfigurationsAsync()
    {
        var definitions = _definitionManager.GetAll();
        // All configuration rows are loaded once and then filtered in memory for each definition,
        // rather than queried per definition.
        var allConfigurations = await _repository.GetAllAsync();

        var result = new List<NotificationDefinitionWithConfigDto>();

        foreach (var definition in definitions)
        {
            var dto = new NotificationDefinitionWithConfigDto
            {
                NotificationName = definition.Name,
                DisplayName = definition.DisplayName?.Localize(StringLocalizerFactory) ?? definition.Name,
                Description = definition.Description?.Localize(StringLocalizerFactory) ?? string.Empty,
                SupportedHandlerTypes = definition.SupportedHandlerTypes.ToArray(),
                Configurations = GetConfigurationsForDefinition(
                    definition,
                    allConfigurations)
            };

            result.Add(dto);
        }

        return result;
    }

    public async Task SaveConfigurationAsync(SaveNotificationConfigurationDto input)
    {
        // Existing rows are loaded once per call. Pairs absent from the input are left untouched;
        // the call never deletes them.
        var existingConfigs = await _repository.GetListByNotificationNameAsync(input.NotificationName);

        foreach (var config in input.Configurations)
        {
            // Rows match on the handler type and user reference type pair, so saving an already
            // stored pair updates that row instead of adding a duplicate.
            var existingConfig = existingConfigs.FirstOrDefault(c =>
                c.HandlerType == config.HandlerType &&
                c.UserReferenceType == config.UserReferenceType);

            if (existingConfig != null)
            {
                existingConfig.SetEnabled(config.IsEnabled);
                await _repository.UpdateAsync(existingConfig);
            }
            else
            {
                var newConfig = new NotificationConfigurationEntity(
                    _guidGenerator.Create(),
                    CurrentTenant.Id,
                    input.NotificationName,
                    config.HandlerType,
                    config.UserReferenceType,
                    config.IsEnabled);

                await _repository.InsertAsync(newConfig);
            }

            // Evicting the key after each write makes the next IsEnabledAsync call reread the
            // repository instead of returning a value up to 30 minutes old.
            var cacheKey = GetCacheKey(input.NotificationName, config.HandlerType, config.UserReferenceType);
            await _cache.RemoveAsync(cacheKey);
        }

        // Drop the dispatch filter cache as well, so a changed channel takes effect right away
        // instead of the dispatch filter keeping the stale cached answer.
        var dispatchCacheKey = $"DispatchConfig:{CurrentTenant.Id}:{input.NotificationName}";
        // This key format must match the one WhatsAppDisconnectedNotifier clears,
        // "DispatchConfig:{tenant}:{name}".
        await _dispatchCache.RemoveAsync(dispatchCacheKey);
    }

    public async Task<bool> IsEnabledAsync(
        string notificationName,
        NotificationHandlerType handlerType,
        UserReferenceType userReferenceType)
    {
        var cacheKey = GetCacheKey(notificationName, handlerType, userReferenceType);
        // A missing row is cached as false just like a disabled one. A later insert made outside
        // SaveConfigurationAsync stays invisible here until the 30-minute expiry.
        var cacheItem = await _cache.GetOrAddAsync(
            cacheKey,
            async () =>
            {
                var config = await _repository.FindAsync(notificationName, handlerType, userReferenceType);
                return new NotificationConfigurationCacheItem { IsEnabled = config?.IsEnabled ?? false };
            },
            () => new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(30)
            });

        return cacheItem.IsEnabled;
    }

    public async Task<bool> GetMasterEnabledAsync()
    {
        return await SettingProvider.GetAsync<bool>("Notification.MasterEnabled");
    }

    public async Task SetMasterEnabledAsync(bool isEnabled)
    {
        // The value is stored as lowercase "true" or "false" for the current tenant, the form
        // GetMasterEnabledAsync reads back as a bool.
        await _settingManager.SetForCurrentTenantAsync(
            "Notification.MasterEnabled",
            isEnabled.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Builds one item per supported handler, and each item holds one entry for every
    /// UserReferenceType value. With two handlers, the result is two items, each listing all
    /// reference types. Pairs without a stored row show as disabled.
    /// </summary>
    private NotificationConfigurationItemDto[] GetConfigurationsForDefinition(
        NotificationDefinition definition,
        List<NotificationConfigurationEntity> allConfigs)
    {
        var configs = allConfigs.Where(c => c.NotificationName == definition.Name).ToList();

        return definition.SupportedHandlerTypes.Select(handlerType =>
        {
            var userRefConfigs = Enum.GetValues<UserReferenceType>().Select(userRefType =>
            {
                var existingConfig = configs.FirstOrDefault(c =>
                    c.HandlerType == handlerType && c.UserReferenceType == userRefType);

                return new UserReferenceTypeConfigDto
                {
                    UserReferenceType = userRefType,
                    IsEnabled = existingConfig?.IsEnabled ?? false
                };
            }).ToArray();

            return new NotificationConfigurationItemDto
            {
                HandlerType = handlerType,
                UserReferenceConfigs = userRefConfigs
            };
        }).ToArray();
    }

    private string GetCacheKey(string notificationName, NotificationHandlerType handlerType, UserReferenceType userReferenceType)
    {
        // A null tenant id interpolates as empty, so host-level keys look like
        // "NotificationConfig::Name:Email:Role" and stay distinct from tenant keys.
        return $"NotificationConfig:{CurrentTenant.Id}:{notificationName}:{handlerType}:{userReferenceType}";
    }
}

/// <summary>
/// Cache item for notification configuration
/// </summary>
public class NotificationConfigurationCacheItem
{
    /// <summary>
    /// Cached answer for one notification, handler and user reference combination; false also
    /// stands for "no row stored".
    /// </summary>
    public bool IsEnabled { get; set; }
}
