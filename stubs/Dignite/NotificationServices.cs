// Stand-in for Dignite.Abp.Notifications: the definition manager, the {Key} template processor and the publisher that renders,
// stores and sends a notification to each user.
using System.Text.RegularExpressions;
using Dignite.Abp.NotificationCenter;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Dignite.Abp.Notifications
{
    /// <summary>Gathers the definitions of every registered provider on first use.</summary>
    public class NotificationDefinitionManager(IServiceProvider serviceProvider)
        : INotificationDefinitionManager, INotificationDefinitionContext, ISingletonDependency
    {
        private readonly object _lock = new();
        private Dictionary<string, NotificationDefinition> _definitions;

        public IReadOnlyList<NotificationDefinition> GetAll()
        {
            lock (_lock)
            {
                return Definitions.Values.ToList();
            }
        }

        public NotificationDefinition GetOrNull(string name)
        {
            lock (_lock)
            {
                return Definitions.GetValueOrDefault(name);
            }
        }

        public void Add(params NotificationDefinition[] definitions)
        {
            lock (_lock)
            {
                var all = Definitions;
                foreach (var definition in definitions)
                {
                    all[definition.Name] = definition;
                }
            }
        }

        private Dictionary<string, NotificationDefinition> Definitions
        {
            get
            {
                if (_definitions == null)
                {
                    _definitions = new Dictionary<string, NotificationDefinition>();
                    foreach (var provider in serviceProvider.GetServices<INotificationDefinitionProvider>())
                    {
                        provider.Define(this);
                    }
                }
                return _definitions;
            }
        }
    }

    /// <summary>Replaces each {Key} by the value's text (null: empty); now, today and utc_now are given when the data lacks them;
    /// other unknown placeholders stay as they are.</summary>
    public class TemplateProcessor : ITemplateProcessor, ITransientDependency
    {
        private static readonly Regex Placeholder = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

        public Task<string> ProcessTemplateAsync(string template, Dictionary<string, object> data)
        {
            if (string.IsNullOrEmpty(template))
            {
                return Task.FromResult(string.Empty);
            }
            return Task.FromResult(Placeholder.Replace(template, match =>
            {
                var key = match.Groups[1].Value;
                if (data != null && data.TryGetValue(key, out var value))
                {
                    return value?.ToString() ?? string.Empty;
                }
                return key switch
                {
                    "now" => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    "today" => DateTime.Today.ToString("yyyy-MM-dd"),
                    "utc_now" => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    _ => match.Value
                };
            }));
        }
    }

    /// <summary>For each user: the contributors add the user's data, the active template of (name, handler type) renders the
    /// content, the notification and the unread user notification are stored, and <see cref="RealTimeNotifyEto"/> is published.</summary>
    public class NotificationPublisher(
        IEnumerable<INotificationDataContributor> contributors,
        INotificationTemplateRepository templateRepository,
        INotificationRepository notificationRepository,
        IUserNotificationRepository userNotificationRepository,
        ITemplateProcessor templateProcessor,
        IDistributedEventBus distributedEventBus,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator,
        IUnitOfWorkManager unitOfWorkManager) : INotificationPublisher, ITransientDependency
    {
        public async Task PublishAsync(
            string notificationName,
            NotificationData data = null,
            NotificationEntityIdentifier entityIdentifier = null,
            NotificationSeverity severity = NotificationSeverity.Info,
            Guid[] userIds = null)
        {
            if (userIds == null || userIds.Length == 0)
            {
                return;
            }
            data ??= new NotificationData();
            using var uow = unitOfWorkManager.Begin();
            foreach (var userId in userIds.Distinct())
            {
                var copy = new NotificationData
                {
                    Properties = new Dictionary<string, object>(data.Properties ?? new Dictionary<string, object>()),
                    NotificationHandlerType = data.NotificationHandlerType,
                    Content = data.Content
                };
                foreach (var contributor in contributors)
                {
                    await contributor.ContributeAsync(copy, userId);
                }

                var template = await FindTemplateAsync(notificationName, copy.NotificationHandlerType);
                copy.Content = template != null
                    ? await templateProcessor.ProcessTemplateAsync(template.TemplateContent, copy.Properties)
                    : copy.Content ?? string.Empty;

                var notification = await notificationRepository.InsertAsync(new Notification(guidGenerator.Create(), currentTenant.Id,
                    notificationName, copy, severity, entityIdentifier?.EntityTypeName, entityIdentifier?.EntityId), autoSave: true);
                await userNotificationRepository.InsertAsync(
                    new UserNotification(guidGenerator.Create(), currentTenant.Id, userId, notification.Id), autoSave: true);

                await distributedEventBus.PublishAsync(new RealTimeNotifyEto
                {
                    TenantId = currentTenant.Id,
                    NotificationId = notification.Id,
                    NotificationName = notificationName,
                    UserIds = [userId],
                    Data = copy
                });
            }
            await uow.CompleteAsync();
        }

        private async Task<NotificationTemplate> FindTemplateAsync(string notificationName, NotificationHandlerType handlerType)
        {
            // Every name of the handler type's value ("Sms" and "SMS" are one value).
            var typeNames = Enum.GetNames<NotificationHandlerType>()
                .Where(n => Enum.Parse<NotificationHandlerType>(n) == handlerType).ToList();
            return await (await templateRepository.GetQueryableAsync())
                .Where(t => (t.NotificationDefinition == notificationName || t.TemplateName == notificationName)
                            && typeNames.Contains(t.NotificationType) && t.IsActive)
                .OrderByDescending(t => t.Priority)
                .ThenByDescending(t => t.CreationTime)
                .FirstOrDefaultAsync();
        }
    }
}
