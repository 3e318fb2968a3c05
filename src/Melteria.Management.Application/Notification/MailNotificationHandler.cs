/*
 * Sends an email for a distributed real-time notification event whose handler type is Email, then
 * marks the notification as read for the event's first user. HandleEventAsync returns early on
 * other handler types or a blank address. Otherwise it switches to the event's tenant and shortens
 * the links in the content. It then picks a subject and sends from the configured default address.
 */
using Dignite.Abp.NotificationCenter;
using Dignite.Abp.Notifications;
using Melteria.Management.UrlShorten;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Emailing;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using System.Net.Mail;

namespace Melteria.Management.Notification;

public class MailNotificationHandler : 
    IDistributedEventHandler<RealTimeNotifyEto>, 
    ITransientDependency
{
    private ICurrentTenant CurrentTenant { get; }
    private ISettingProvider SettingProvider { get; }
    private IEmailSender EmailSender { get; }
    private INotificationRepository NotificationRepository { get; }
    private INotificationStore NotificationStore { get; }
    private readonly IUrlShorten UrlShorten;


    public MailNotificationHandler(
        ICurrentTenant currentTenant,
        ISettingProvider settingProvider,
        IEmailSender emailSender,
        INotificationRepository notificationRepository,
        INotificationStore notificationStore,IUrlShorten urlShorten)
    {
        CurrentTenant = currentTenant;
        SettingProvider = settingProvider;
        EmailSender = emailSender;
        NotificationRepository = notificationRepository;
        NotificationStore = notificationStore;
        UrlShorten = urlShorten;
    }

    public async Task HandleEventAsync(RealTimeNotifyEto eventData)
    {
        // Every handler on this event receives each notification, so this type check is what
        // routes it to email only.
        if(eventData.Data.NotificationHandlerType != NotificationHandlerType.Email)
        {
            return;
        }

        // A missing or blank Email property ends the handler without sending and without changing
        // the notification's state.
        if (!eventData.Data.Properties.TryGetValue("Email", out var email) || 
            string.IsNullOrWhiteSpace(email?.ToString()))
        {
            return;
        }

        // Settings, the shortener and the notification store run under the event's tenant until
        // this block is disposed.
        using (CurrentTenant.Change(eventData.TenantId))
        {
            // Matches are taken from the original content before any replacement, so shortened
            // links are never matched again.
            var urls = UrlShortenExtensions.UrlPattern.Matches(eventData.Data.Content).Select(match => match.Value).ToList();

            var messageText = eventData.Data.Content;

            foreach (var url in urls)
            {
                // Scheduled-report links are left as they are; they are not shortened.
                if (url.Contains("/ScheduledReports/Open/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Replace swaps every occurrence of this URL in the text; an exception from
                // Shorten ends the handler before any mail is sent.
                var shorten = await UrlShorten.Shorten(url);
                messageText = messageText.Replace(url, shorten);
            }

            // Falls back to "Notification" when Subject is absent, null or whitespace.
            var subject = 
                !eventData.Data.Properties.TryGetValue("Subject", out var rawSubject) || 
                string.IsNullOrWhiteSpace(rawSubject?.ToString()) 
                    ? "Notification" 
                    : rawSubject.ToString();


            var fromAddress = await SettingProvider.GetOrNullAsync("Abp.Mailing.DefaultFromAddress");

            await EmailSender.SendAsync(new MailMessage(fromAddress, email.ToString(), subject, messageText), true);

            // The state is set only after SendAsync returns, and only for the first id in UserIds;
            // First throws if the list is empty.
            await NotificationStore.UpdateUserNotificationStateAsync(
                 eventData.UserIds.First(),
                 eventData.NotificationId,
                 UserNotificationState.Read
             );
        }
    }
}
