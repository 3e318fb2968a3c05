// Stand-in for AbpExt.WhatsApp: queued WhatsApp messages and their table, the urgent-notification list, and the Refit client
// of the Evolution API at the tenant's WhatsApp.WaApiBaseUrl.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Refit;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Uow;

namespace AbpExt.WhatsApp
{
    /// <summary>The order matters: the dashboard counts "&gt;= InProgress" as processed and "&gt;= Invalid" (but SentviaSMS) as failed.</summary>
    public enum MessageStatusEnum
    {
        Pending,
        InProgress,
        SentviaWhatsApp,
        Invalid,
        Failed,
        International,
        SentviaSMS
    }

    public class Message : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        protected Message() { }

        public Message(Guid id, Guid? tenantId, string phoneNumber, string messageContent, bool isUrgent,
            MessageStatusEnum messageStatus = MessageStatusEnum.Pending) : base(id)
        {
            TenantId = tenantId;
            PhoneNumber = phoneNumber;
            MessageContent = messageContent;
            IsUrgent = isUrgent;
            MessageStatus = messageStatus;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string PhoneNumber { get; protected set; }
        public virtual string MessageContent { get; protected set; }
        public virtual bool IsUrgent { get; protected set; }
        public virtual MessageStatusEnum MessageStatus { get; set; }
    }

    public class CreateMessageDto
    {
        public string PhoneNumber { get; set; }
        public string MessageContent { get; set; }
        public bool IsUrgent { get; set; }
    }

    public class MessageDto
    {
        public Guid Id { get; set; }
        public string PhoneNumber { get; set; }
        public bool IsUrgent { get; set; }
        public MessageStatusEnum MessageStatus { get; set; }
    }

    public interface IMessageAppService
    {
        Task<MessageDto> CreateAsync(CreateMessageDto input);
    }

    /// <summary>Queues a message: stores it as Pending for the current tenant.</summary>
    public class MessageAppService(
        IRepository<Message, Guid> messageRepository, IGuidGenerator guidGenerator, ICurrentTenant currentTenant,
        IUnitOfWorkManager unitOfWorkManager) : IMessageAppService, ITransientDependency
    {
        public async Task<MessageDto> CreateAsync(CreateMessageDto input)
        {
            using var uow = unitOfWorkManager.Begin();
            var message = await messageRepository.InsertAsync(new Message(guidGenerator.Create(), currentTenant.Id,
                input.PhoneNumber, input.MessageContent, input.IsUrgent), autoSave: true);
            await uow.CompleteAsync();
            return new MessageDto
            {
                Id = message.Id, PhoneNumber = message.PhoneNumber, IsUrgent = message.IsUrgent, MessageStatus = message.MessageStatus
            };
        }
    }

    public static class MessageManager
    {
        /// <summary>Filled from configuration "WhatsApp:UrgentNotificationNames" by <see cref="WhatsAppApplicationModule"/>.</summary>
        public static IReadOnlySet<string> UrgentNotificationNames { get; set; } = new HashSet<string>();

        public static bool IsUrgentNotification(string notificationName)
            => notificationName != null && UrgentNotificationNames.Contains(notificationName);
    }

    /// <summary>The Evolution API (WhatsApp gateway).</summary>
    public interface IEvolutionProxy
    {
        [Get("/instance/connectionState/{instance}")]
        Task<ApiResponse<ConnectionStateResponse>> GetConnectionStateAsync(string instance, CancellationToken cancellationToken);
    }

    /// <summary>{"instance":{"instanceName":"..","state":"open"}}</summary>
    public class ConnectionStateResponse
    {
        public ConnectionStateInstance instance { get; set; }
    }

    public class ConnectionStateInstance
    {
        public string instanceName { get; set; }
        public string state { get; set; }
    }

    public class WhatsAppApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            if (configuration.GetSection("WhatsApp:UrgentNotificationNames").Get<string[]>() is { } urgentNames)
            {
                MessageManager.UrgentNotificationNames = new HashSet<string>(urgentNames);
            }

            // Built when resolved, so the address is the current tenant's setting at that moment.
            context.Services.AddTransient(sp =>
            {
                var baseUrl = sp.GetRequiredService<ISettingProvider>().GetOrNullAsync("WhatsApp.WaApiBaseUrl").GetAwaiter().GetResult();
                var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(IEvolutionProxy));
                if (!string.IsNullOrWhiteSpace(baseUrl))
                {
                    httpClient.BaseAddress = new Uri(baseUrl);
                }
                return RestService.For<IEvolutionProxy>(httpClient);
            });
        }
    }

    public static class WhatsAppDbContextModelCreatingExtensions
    {
        public static void ConfigureWhatsApp(this ModelBuilder builder)
            => builder.Entity<Message>(b =>
            {
                b.ToTable("AbpExtWhatsAppMessages");
                b.Property(m => m.PhoneNumber).IsRequired().HasMaxLength(64);
                b.Property(m => m.MessageContent).IsRequired(false);
                b.HasIndex(m => new { m.MessageStatus, m.CreationTime });
            });
    }
}
