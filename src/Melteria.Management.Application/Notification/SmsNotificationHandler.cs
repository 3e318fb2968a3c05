/*
 * Sends an SMS for a distributed real-time notification event whose handler type is SMS, then
 * marks it read for the event's first user. It also stores the gateway's reply on the
 * notification. Under the event's tenant it reads the provider name from settings and sends the
 * content unchanged through a sender built by the factory. Afterwards it copies any VendorReply
 * from the message properties onto the notification.
 */
using Dignite.Abp.NotificationCenter;
using Dignite.Abp.Notifications;
using Melteria.Management.Sms;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Sms;

namespace Melteria.Management.Notification;

public class SmsNotificationHandler : 
    IDistributedEventHandler<RealTimeNotifyEto>, 
    ITransientDependency
{
    private ICurrentTenant CurrentTenant { get; }
    private ISettingProvider SettingProvider { get; }
    private ISmsProviderFactory SmsProviderFactory { get; }
    private INotificationRepository NotificationRepository { get; }
    private INotificationStore NotificationStore { get; }


    public SmsNotificationHandler(
        ICurrentTenant currentTenant,
        ISettingProvider settingProvider,
        ISmsProviderFactory smsProviderFactory,
        INotificationStore notificationStore,
        IUserNotificationRepository userNotificationRepository,
        INotificationRepository notificationRepository)
    {
        CurrentTenant = currentTenant;
        SettingProvider = settingProvider;
        SmsProviderFactory = smsProviderFactory;
        NotificationStore = notificationStore;
        NotificationRepository = notificationRepository;
    }

    public async Task HandleEventAsync(RealTimeNotifyEto eventData)
    {
        if(eventData.Data.NotificationHandlerType != NotificationHandlerType.SMS)
        {
            return;
        }

        // Without a non-blank PhoneNumber property nothing is sent and the notification state is
        // left as it was.
        if (!eventData.Data.Properties.TryGetValue("PhoneNumber", out var phoneNumber) || string.IsNullOrWhiteSpace(phoneNumber?.ToString()))
        {
            return;
        }
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var smsProvider = await SettingProvider.GetOrNullAsync("SMS.SMSProvider");

            // With no SMS.SMSProvider setting for the tenant the handler returns silently, leaving
            // the notification unread.
            if (smsProvider == null)
            {
                return;
            }

            // The setting value is the name the factory uses to choose which provider builds the
            // sender.
            var smsSender = SmsProviderFactory.Create(smsProvider);

            // The content goes out as is; unlike the email and WhatsApp paths, no URLs are
            // shortened here.
            var smsMessage = new SmsMessage(phoneNumber.ToString(), eventData.Data.Content);

            // The same smsMessage instance is read again below, because the provider can place its
            // reply in its Properties during sending.
            await smsSender.SendAsync(smsMessage);

            await NotificationStore.UpdateUserNotificationStateAsync(
                 eventData.UserIds.First(),
                 eventData.NotificationId,
                 UserNotificationState.Read
             );

            // Keep the SMS gateway's raw reply on the notification's ExtraProperties.
            var notification = await NotificationRepository.FindAsync(eventData.NotificationId);
            // When the provider left no VendorReply, the notification is still saved, just without
            // that property.
            if (smsMessage.Properties.TryGetValue("VendorReply", out var vendorReply))
            {
                notification.SetProperty("VendorReply", vendorReply);
            }
            await NotificationRepository.UpdateAsync(notification);
        }
    }
}
