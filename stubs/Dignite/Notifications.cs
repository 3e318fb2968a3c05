// Stand-in for Dignite.Abp.Notifications: notification data, handler types, definitions, data contributors, templates
// processing and the publisher contract.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;

namespace Dignite.Abp.Notifications
{
    public enum NotificationHandlerType
    {
        RealTimeNotification = 0,
        Email = 1,
        Sms = 2,
        SMS = Sms,
        WhatsApp = 3
    }

    public enum NotificationSeverity
    {
        Info = 0,
        Success = 1,
        Warn = 2,
        Error = 3,
        Fatal = 4
    }

    public enum UserNotificationState
    {
        Unread = 0,
        Read = 1
    }

    public class NotificationData
    {
        public Dictionary<string, object> Properties { get; set; } = new();
        public string Content { get; set; }
        public NotificationHandlerType NotificationHandlerType { get; set; }

        public NotificationData WithPlaceholder(string key, object value)
        {
            Properties[key] = value;
            return this;
        }
    }

    public class NotificationEntityIdentifier(string entityTypeName, string entityId)
    {
        public string EntityTypeName { get; } = entityTypeName;
        public string EntityId { get; } = entityId;
    }

    public class RealTimeNotifyEto
    {
        public Guid? TenantId { get; set; }
        public Guid NotificationId { get; set; }
        public string NotificationName { get; set; }
        public Guid[] UserIds { get; set; }
        public NotificationData Data { get; set; }
    }

    public class NotificationDefinition(string name, ILocalizableString displayName = null, ILocalizableString description = null)
    {
        public string Name { get; } = name;
        public ILocalizableString DisplayName { get; set; } = displayName;
        public ILocalizableString Description { get; set; } = description;
        public List<NotificationHandlerType> SupportedHandlerTypes { get; } = new();
        public Dictionary<string, object> Attributes { get; } = new();
    }

    public interface INotificationDefinitionContext
    {
        void Add(params NotificationDefinition[] definitions);
    }

    public interface INotificationDefinitionProvider
    {
        void Define(INotificationDefinitionContext context);
    }

    /// <summary>Each derived provider is registered as INotificationDefinitionProvider, whatever its name.</summary>
    [ExposeServices(typeof(INotificationDefinitionProvider))]
    public abstract class NotificationDefinitionProvider : INotificationDefinitionProvider, ITransientDependency
    {
        public abstract void Define(INotificationDefinitionContext context);
    }

    public interface INotificationDefinitionManager
    {
        IReadOnlyList<NotificationDefinition> GetAll();
        NotificationDefinition GetOrNull(string name);
    }

    /// <summary>Adds the data of one recipient (e-mail, phone number, ...) before the template is rendered.</summary>
    public interface INotificationDataContributor
    {
        IEnumerable<string> CanProvide();
        Task ContributeAsync(NotificationData data, Guid userId);
    }

    /// <summary>Renders a template: each {Key} is replaced by the value of that key.</summary>
    public interface ITemplateProcessor
    {
        Task<string> ProcessTemplateAsync(string template, Dictionary<string, object> data);
    }

    public interface INotificationPublisher
    {
        Task PublishAsync(
            string notificationName,
            NotificationData data = null,
            NotificationEntityIdentifier entityIdentifier = null,
            NotificationSeverity severity = NotificationSeverity.Info,
            Guid[] userIds = null);
    }

    public interface INotificationStore
    {
        Task UpdateUserNotificationStateAsync(Guid userId, Guid notificationId, UserNotificationState state);
    }
}
