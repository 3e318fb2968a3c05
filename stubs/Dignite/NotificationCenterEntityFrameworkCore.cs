// Stand-in for Dignite.Abp.NotificationCenter (EntityFrameworkCore, Application): the EF repositories, the table mapping, the
// user-notification state store and the module.
using Dignite.Abp.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Dignite.Abp.NotificationCenter
{
    public class EfCoreNotificationRepository : EfCoreRepository<Notification, Guid>, INotificationRepository;

    public class EfCoreUserNotificationRepository : EfCoreRepository<UserNotification, Guid>, IUserNotificationRepository;

    public class EfCoreNotificationTemplateRepository : EfCoreRepository<NotificationTemplate, Guid>, INotificationTemplateRepository
    {
        public async Task<List<NotificationTemplate>> GetAllAsync()
            => await (await GetQueryableAsync())
                .OrderBy(t => t.NotificationDefinition).ThenBy(t => t.NotificationType).ThenByDescending(t => t.Priority)
                .ToListAsync();

        public async Task<NotificationTemplate> GetByNameAndTypeAsync(string templateName, string notificationType)
            => await (await GetQueryableAsync())
                .Where(t => t.TemplateName == templateName && t.NotificationType == notificationType)
                .OrderByDescending(t => t.Priority)
                .FirstOrDefaultAsync();
    }

    public class EfCoreNotificationTemplateHistoryRepository : EfCoreRepository<NotificationTemplateHistory, Guid>, INotificationTemplateHistoryRepository
    {
        public async Task<List<NotificationTemplateHistory>> GetListByTemplateNameAsync(string templateName, string notificationType)
            => await (await GetQueryableAsync())
                .Where(h => h.TemplateName == templateName && h.NotificationType == notificationType)
                .OrderByDescending(h => h.Version)
                .ToListAsync();
    }

    /// <summary>Sets the state of a user's notification.</summary>
    public class NotificationStore(IUserNotificationRepository userNotificationRepository, IUnitOfWorkManager unitOfWorkManager)
        : INotificationStore, ITransientDependency
    {
        public async Task UpdateUserNotificationStateAsync(Guid userId, Guid notificationId, UserNotificationState state)
        {
            using var uow = unitOfWorkManager.Begin();
            var userNotification = await (await userNotificationRepository.GetQueryableAsync())
                .FirstOrDefaultAsync(u => u.UserId == userId && u.NotificationId == notificationId);
            if (userNotification == null)
            {
                return;
            }
            userNotification.State = state;
            await userNotificationRepository.UpdateAsync(userNotification, autoSave: true);
            await uow.CompleteAsync();
        }
    }

    public static class NotificationCenterDbContextModelCreatingExtensions
    {
        public static void ConfigureNotificationCenter(this ModelBuilder builder)
        {
            builder.Ignore<NotificationData>();
            builder.Entity<Notification>(b =>
            {
                b.ToTable("DigniteNotifications");
                b.Property(n => n.NotificationName).IsRequired().HasMaxLength(256);
                b.Property(n => n.EntityTypeName).IsRequired(false).HasMaxLength(256);
                b.Property(n => n.EntityId).IsRequired(false).HasMaxLength(128);
                b.Property(n => n.Data).HasConversion(
                    v => JsonConvert.SerializeObject(v),
                    s => JsonConvert.DeserializeObject<NotificationData>(s) ?? new NotificationData(),
                    new ValueComparer<NotificationData>(
                        (a, c) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(c),
                        v => JsonConvert.SerializeObject(v).GetHashCode(),
                        v => JsonConvert.DeserializeObject<NotificationData>(JsonConvert.SerializeObject(v))));
                b.HasIndex(n => n.NotificationName);
            });
            builder.Entity<UserNotification>(b =>
            {
                b.ToTable("DigniteUserNotifications");
                b.HasIndex(u => new { u.UserId, u.NotificationId });
            });
            builder.Entity<NotificationTemplate>(b =>
            {
                b.ToTable("DigniteNotificationTemplates");
                b.Property(t => t.TemplateName).IsRequired().HasMaxLength(256);
                b.Property(t => t.NotificationDefinition).IsRequired(false).HasMaxLength(256);
                b.Property(t => t.NotificationType).IsRequired().HasMaxLength(64);
                b.Property(t => t.TemplateContent).IsRequired(false);
                b.Property(t => t.TemplateContentHtml).IsRequired(false);
                b.HasIndex(t => new { t.TemplateName, t.NotificationType });
            });
            builder.Entity<NotificationTemplateHistory>(b =>
            {
                b.ToTable("DigniteNotificationTemplateHistories");
                b.Property(h => h.TemplateName).IsRequired().HasMaxLength(256);
                b.Property(h => h.NotificationDefinition).IsRequired(false).HasMaxLength(256);
                b.Property(h => h.NotificationType).IsRequired().HasMaxLength(64);
                b.Property(h => h.TemplateContent).IsRequired(false);
                b.Property(h => h.TemplateContentHtml).IsRequired(false);
                b.HasIndex(h => new { h.TemplateName, h.NotificationType });
            });
        }
    }

    public class DigniteAbpNotificationCenterApplicationModule : AbpModule;
}
