/*
 * Sends an alert about a disconnected WhatsApp instance to the active users who hold any role
 * listed in the tenant's "WhatsApp.ConnectionAlertRoles" setting. NotifyAsync first resolves the
 * recipients. If there are none, it logs and stops before touching any data. Otherwise
 * EnsureDefaultsAsync inserts a default email template and a Role-scoped dispatch configuration
 * when they are missing. It then dispatches one "Management.WhatsApp.Disconnected" notification
 * per recipient. The dispatch cache key it clears uses the same "DispatchConfig:{tenant}:{name}"
 * format that NotificationConfigurationAppService removes when configurations are saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dignite.Abp.NotificationCenter;
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationConfiguration;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Management.Notifications;

public class WhatsAppDisconnectedNotifier : IWhatsAppDisconnectedNotifier, ITransientDependency
{
    /// <summary>
    /// Fallback email body for the self-healed template; its three placeholders are the ones
    /// NotifyAsync fills on every dispatch.
    /// </summary>
    private const string DefaultTemplateContent =
        "WhatsApp instance \"{InstanceName}\" is disconnected (state: {ConnectionState}) since {DetectedAt}. Outgoing messages are falling back to SMS until it is reconnected.";

    private readonly INotificationDispatchService _dispatchService;
    private readonly IIdentityUserRepository _userRepository;
    private readonly ILookupNormalizer _lookupNormalizer;
    private readonly ISettingProvider _settingProvider;
    private readonly INotificationConfigurationRepository _configurationRepository;
    private readonly IRepository<NotificationTemplate, Guid> _templateRepository;
    private readonly IDistributedCache<DispatchConfigurationCacheItem> _dispatchCache;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ILogger<WhatsAppDisconnectedNotifier> _logger;

    public WhatsAppDisconnectedNotifier(
        INotificationDispatchService dispatchService,
        IIdentityUserRepository userRepository,
        ILookupNormalizer lookupNormalizer,
        ISettingProvider settingProvider,
        INotificationConfigurationRepository configurationRepository,
        IRepository<NotificationTemplate, Guid> templateRepository,
        IDistributedCache<DispatchConfigurationCacheItem> dispatchCache,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator,
        ILogger<WhatsAppDisconnectedNotifier> logger)
    {
        _dispatchService = dispatchService;
        _userRepository = userRepository;
        _lookupNormalizer = lookupNormalizer;
        _settingProvider = settingProvider;
        _configurationRepository = configurationRepository;
        _templateRepository = templateRepository;
        _dispatchCache = dispatchCache;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
        _logger = logger;
    }

    public async Task NotifyAsync(string instanceName, string connectionState)
    {
        var recipients = await GetRecipientsAsync();
        if (recipients.Count == 0)
        {
            _logger.LogWarning(
                "WhatsApp instance {InstanceName} is {ConnectionState} for tenant {TenantId} but no user holds any of the configured alert roles.",
                instanceName, connectionState, _currentTenant.Id);
            return;
        }

        // Runs only when someone will be alerted and before any dispatch, so the template and
        // configuration exist by the time the first notification goes out.
        await EnsureDefaultsAsync();

        foreach (var userId in recipients)
        {
            var notificationData = new NotificationData();
            // The user id is stored under the property name mapped for UserReferenceType.Role, the
            // same reference type as the default configuration that EnsureDefaultsAsync creates.
            notificationData.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.Role)] = userId;
            // DetectedAt is local server time formatted invariantly, so 2:05 PM renders as "...
            // 14:05" whatever the current culture is.
            notificationData
                .WithPlaceholder("InstanceName", instanceName)
                .WithPlaceholder("ConnectionState", connectionState)
                .WithPlaceholder("DetectedAt",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

            // Each recipient gets a separate dispatch call, so three users mean three
            // notifications, each carrying a single user id.
            await _dispatchService.DispatchAsync(
                "Management.WhatsApp.Disconnected",
                notificationData,
                null,
                NotificationSeverity.Warn);
        }

        _logger.LogWarning(
            "WhatsApp instance {InstanceName} is {ConnectionState} for tenant {TenantId}; alerted {RecipientCount} user(s).",
            instanceName, connectionState, _currentTenant.Id, recipients.Count);
    }

    /// <summary>
    /// Active users currently holding any of the configured roles, looked up by the normalized
    /// role name, so the setting value is normalized before querying.
    /// </summary>
    private async Task<List<Guid>> GetRecipientsAsync()
    {
        // A missing setting becomes an empty string, which yields no roles. That means no
        // recipients, so NotifyAsync takes its warning-and-return path.
        var roleSetting = await _settingProvider.GetOrNullAsync("WhatsApp.ConnectionAlertRoles") ?? string.Empty;
        // For example, "Admin, ops,,ADMIN" becomes ["Admin", "ops"]: entries are trimmed, empty
        // ones are dropped, and case-insensitive Distinct keeps the first spelling.
        var roles = roleSetting
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var recipients = new List<Guid>();
        foreach (var role in roles)
        {
            var users = await _userRepository.GetListByNormalizedRoleNameAsync(
                _lookupNormalizer.NormalizeName(role));
            recipients.AddRange(users.Where(u => u.IsActive).Select(u => u.Id));
        }

        // A user who holds two configured roles is collected twice, and Distinct reduces that to a
        // single alert.
        return recipients.Distinct().ToList();
    }

    /// <summary>
    /// Per-tenant self-heal: insert the template and the Role-scoped dispatch config if they
    /// are missing.
    /// </summary>
    private async Task EnsureDefaultsAsync()
    {
        // Only an email template is seeded, matched by template name plus the handler type's enum
        // name.
        var handlerType = NotificationHandlerType.Email.ToString();
        var notificationName = "Management.WhatsApp.Disconnected";

        var hasTemplate = await _templateRepository.AnyAsync(t =>
            t.TemplateName == notificationName && t.NotificationType == handlerType);
        if (!hasTemplate)
        {
            await _templateRepository.InsertAsync(new NotificationTemplate(
                _guidGenerator.Create(),
                notificationName,
                notificationName,
                handlerType,
                DefaultTemplateContent,
                null,
                isSystemTemplate: true,
                priority: 1,
                tenantId: _currentTenant.Id), autoSave: true);
        }

        // Any existing configuration for this name, whatever its handler or enabled state,
        // prevents the insert. A row an administrator has disabled therefore stays disabled.
        var configs = await _configurationRepository.GetListByNotificationNameAsync(notificationName);
        if (configs.Count == 0)
        {
            await _configurationRepository.InsertAsync(new NotificationConfigurationEntity(
                _guidGenerator.Create(),
                _currentTenant.Id,
                notificationName,
                NotificationHandlerType.Email,
                UserReferenceType.Role,
                true), autoSave: true);

            // Drop the (possibly negative) cached dispatch lookup so the new config is visible.
            await _dispatchCache.RemoveAsync(
                $"DispatchConfig:{_currentTenant.Id}:{notificationName}");
        }
    }
}
