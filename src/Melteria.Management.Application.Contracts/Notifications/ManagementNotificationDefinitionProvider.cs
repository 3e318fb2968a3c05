/*
 * Defines three notifications: Management.WhatsApp.Disconnected, sent by email, and the two
 * Ris.Order portal-send results, sent as real-time notifications. Each definition gets a display
 * name from the management resource and the handler types it supports. It also gets attributes
 * whose 'Placeholder:' keys name the values a template can use, each paired with a description.
 */
using Dignite.Abp.Notifications;
using Melteria.Management.Localization;
using Volo.Abp.Localization;

namespace Melteria.Management.Notifications;

/// <summary>The notifications this service sends: its own, and those other services ask it to dispatch.</summary>
public class ManagementNotificationDefinitionProvider : NotificationDefinitionProvider
{
    public override void Define(INotificationDefinitionContext context)
    {
        // The first argument is the notification's name; the display-name key is that same name
        // prefixed with 'Notification:'.
        var whatsAppDisconnected = new NotificationDefinition(
            "Management.WhatsApp.Disconnected",
            LocalizableString.Create<ManagementResource>("Notification:Management.WhatsApp.Disconnected"));
        whatsAppDisconnected.SupportedHandlerTypes.Add(NotificationHandlerType.Email);
        whatsAppDisconnected.Attributes["Placeholder:InstanceName"] = "The WhatsApp instance's name";
        whatsAppDisconnected.Attributes["Placeholder:ConnectionState"] = "The connection state read from the instance";
        whatsAppDisconnected.Attributes["Placeholder:DetectedAt"] = "When the disconnection was detected";

        var portalSendSucceeded = new NotificationDefinition(
            "Ris.Order.PortalSendSucceeded",
            LocalizableString.Create<ManagementResource>("Notification:Ris.Order.PortalSendSucceeded"));
        portalSendSucceeded.SupportedHandlerTypes.Add(NotificationHandlerType.RealTimeNotification);
        // Patient name, patient code and service come from the shared helper. The success
        // notification therefore has three placeholders, and the failed one has four after it adds
        // Reason.
        AddOrderPlaceholders(portalSendSucceeded);

        var portalSendFailed = new NotificationDefinition(
            "Ris.Order.PortalSendFailed",
            LocalizableString.Create<ManagementResource>("Notification:Ris.Order.PortalSendFailed"));
        portalSendFailed.SupportedHandlerTypes.Add(NotificationHandlerType.RealTimeNotification);
        AddOrderPlaceholders(portalSendFailed);
        portalSendFailed.Attributes["Placeholder:Reason"] = "Why the order was not sent";

        // None of the three takes effect until added to the context here.
        context.Add(whatsAppDisconnected, portalSendSucceeded, portalSendFailed);
    }

    private static void AddOrderPlaceholders(NotificationDefinition definition)
    {
        definition.Attributes["Placeholder:PatientName"] = "The patient's name";
        definition.Attributes["Placeholder:PatientCode"] = "The patient's code";
        definition.Attributes["Placeholder:ServiceName"] = "The ordered service";
    }
}
