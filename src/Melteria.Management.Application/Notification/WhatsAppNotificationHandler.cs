/*
 * Queues a WhatsApp message for a distributed real-time notification event whose handler type is
 * WhatsApp, then marks it read for the event's first user. It requires a non-blank PhoneNumber
 * property. Under the event's tenant, ShortenUrlsAsync rewrites the links in the content, and
 * MessageAppService.CreateAsync receives the result with an urgency flag. Unlike the email path,
 * one failed shortening keeps that URL instead of stopping the send.
 */
using AbpExt.WhatsApp;
using Dignite.Abp.NotificationCenter;
using Dignite.Abp.Notifications;
using Melteria.Management.UrlShorten;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.Notification;

public class WhatsAppNotificationHandler : 
    IDistributedEventHandler<RealTimeNotifyEto>, 
    ITransientDependency
{
    private ICurrentTenant CurrentTenant { get; }
    private INotificationRepository NotificationRepository { get; }

    private IMessageAppService MessageAppService { get; }
    private INotificationStore NotificationStore { get; }
    private readonly IUrlShorten UrlShorten;
    private readonly ILogger<WhatsAppNotificationHandler> Logger;

    public WhatsAppNotificationHandler(
        ICurrentTenant currentTenant,
        INotificationStore notificationStore,
        INotificationRepository notificationRepository,
        IMessageAppService messageAppService,
        IUrlShorten urlShorten,
        ILogger<WhatsAppNotificationHandler> logger)
    {
        CurrentTenant = currentTenant;
        NotificationStore = notificationStore;
        NotificationRepository = notificationRepository;
        MessageAppService = messageAppService;
        UrlShorten = urlShorten;
        Logger = logger;
    }

    public async Task HandleEventAsync(RealTimeNotifyEto eventData)
    {
        // Each handler on this event sees every notification; this check limits it to the WhatsApp
        // type.
        if(eventData.Data.NotificationHandlerType != NotificationHandlerType.WhatsApp)
        {
            return;
        }

        // A missing or blank PhoneNumber ends the handler without queuing a message or changing
        // the notification state.
        if (!eventData.Data.Properties.TryGetValue("PhoneNumber", out var phoneNumber) || string.IsNullOrWhiteSpace(phoneNumber?.ToString()))
        {
            return;
        }

        using (CurrentTenant.Change(eventData.TenantId))
        {
            // Shorten every URL in the content before the message is handed off to AbpExt.WhatsApp.
            var messageContent = await ShortenUrlsAsync(eventData.Data.Content);

            // IsUrgent comes from MessageManager.IsUrgentNotification, keyed on the event's
            // notification name.
            await MessageAppService.CreateAsync(new CreateMessageDto
            {
                PhoneNumber = phoneNumber.ToString(),
                MessageContent = messageContent,
                IsUrgent = MessageManager.IsUrgentNotification(eventData.NotificationName)
            });

            // Runs only after CreateAsync returns, and only for the first id in UserIds; First
            // throws if the list is empty.
            await NotificationStore.UpdateUserNotificationStateAsync(
                 eventData.UserIds.First(),
                 eventData.NotificationId,
                 UserNotificationState.Read
             );

            // The notification is loaded by id and passed back to UpdateAsync with no property set
            // in this method.
            var notification = await NotificationRepository.FindAsync(eventData.NotificationId);

            await NotificationRepository.UpdateAsync(notification);
        }
    }

    // Replaces every URL in the WhatsApp body with a shortened link. A failure to shorten one URL never
    // blocks the send — the original URL is kept as a fallback so the message still goes out.
    private async Task<string> ShortenUrlsAsync(string text)
    {
        // Null or empty content is returned unchanged, so the regex never sees a null input.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var urls = UrlShortenExtensions.UrlPattern.Matches(text).Select(match => match.Value).Distinct().ToList();

        foreach (var url in urls)
        {
            string? shorten = null;
            try
            {
                shorten = await UrlShorten.Shorten(url);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; shorten stays null, so the check below
                // keeps the original URL.
                Logger.LogWarning(ex, "WhatsApp link shortening failed, sending the full link {Url}", url);
            }

            // A null, empty or whitespace result, whether from a failure or from the shortener
            // itself, leaves that URL untouched in the text.
            if (!string.IsNullOrWhiteSpace(shorten))
            {
                text = text.Replace(url, shorten);
            }
        }

        return text;
    }
}
