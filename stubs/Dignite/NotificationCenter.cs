// Stand-in for Dignite.Abp.NotificationCenter: stored notifications and user notifications, notification templates with
// their history, and the repositories over them.
using Dignite.Abp.Notifications;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Dignite.Abp.NotificationCenter
{
    public class Notification : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        protected Notification() { }

        public Notification(Guid id, Guid? tenantId, string notificationName, NotificationData data,
            NotificationSeverity severity, string entityTypeName = null, string entityId = null) : base(id)
        {
            TenantId = tenantId;
            NotificationName = notificationName;
            Data = data;
            Severity = severity;
            EntityTypeName = entityTypeName;
            EntityId = entityId;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string NotificationName { get; protected set; }
        public virtual NotificationData Data { get; protected set; }
        public virtual NotificationSeverity Severity { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string EntityId { get; protected set; }
    }

    public class UserNotification : CreationAuditedEntity<Guid>, IMultiTenant
    {
        protected UserNotification() { }

        public UserNotification(Guid id, Guid? tenantId, Guid userId, Guid notificationId) : base(id)
        {
            TenantId = tenantId;
            UserId = userId;
            NotificationId = notificationId;
            State = UserNotificationState.Unread;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual Guid NotificationId { get; protected set; }
        public virtual UserNotificationState State { get; set; }
    }

    public class NotificationTemplate : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        protected NotificationTemplate() { }

        public NotificationTemplate(Guid id, string templateName, string notificationDefinition, string notificationType,
            string templateContent, string templateContentHtml = null, bool isActive = true, int priority = 0,
            Guid? tenantId = null, bool isSystemTemplate = false) : base(id)
        {
            TemplateName = templateName;
            NotificationDefinition = notificationDefinition;
            NotificationType = notificationType;
            TemplateContent = templateContent;
            TemplateContentHtml = templateContentHtml;
            IsActive = isActive;
            Priority = priority;
            TenantId = tenantId;
            IsSystemTemplate = isSystemTemplate;
            Version = 1;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string TemplateName { get; protected set; }
        public virtual string NotificationDefinition { get; protected set; }
        public virtual string NotificationType { get; protected set; }
        public virtual string TemplateContent { get; set; }
        public virtual string TemplateContentHtml { get; set; }
        public virtual bool IsActive { get; set; }
        public virtual int Priority { get; set; }
        public virtual bool IsSystemTemplate { get; protected set; }
        public virtual int Version { get; set; }
    }

    public class NotificationTemplateHistory : Entity<Guid>, IMultiTenant
    {
        protected NotificationTemplateHistory() { }

        public NotificationTemplateHistory(Guid id, Guid? tenantId, Guid templateId, string templateName, string notificationDefinition,
            string notificationType, int version, string templateContent, string templateContentHtml, Guid? creatorId,
            DateTime creationTime) : base(id)
        {
            TenantId = tenantId;
            TemplateId = templateId;
            TemplateName = templateName;
            NotificationDefinition = notificationDefinition;
            NotificationType = notificationType;
            Version = version;
            TemplateContent = templateContent;
            TemplateContentHtml = templateContentHtml;
            CreatorId = creatorId;
            CreationTime = creationTime;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid TemplateId { get; protected set; }
        public virtual string TemplateName { get; protected set; }
        public virtual string NotificationDefinition { get; protected set; }
        public virtual string NotificationType { get; protected set; }
        public virtual int Version { get; protected set; }
        public virtual string TemplateContent { get; protected set; }
        public virtual string TemplateContentHtml { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        public virtual DateTime CreationTime { get; protected set; }
    }

    public interface INotificationRepository : IRepository<Notification, Guid>;

    public interface IUserNotificationRepository : IRepository<UserNotification, Guid>;

    public interface INotificationTemplateRepository : IRepository<NotificationTemplate, Guid>
    {
        Task<List<NotificationTemplate>> GetAllAsync();
        Task<NotificationTemplate> GetByNameAndTypeAsync(string templateName, string notificationType);
    }

    public interface INotificationTemplateHistoryRepository : IRepository<NotificationTemplateHistory, Guid>
    {
        Task<List<NotificationTemplateHistory>> GetListByTemplateNameAsync(string templateName, string notificationType);
    }
}
