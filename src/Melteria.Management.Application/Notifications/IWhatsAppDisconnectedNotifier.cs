/*
 * Declares a single asynchronous notification that takes an instance name and a connection state.
 */
namespace Melteria.Management.Notifications;

public interface IWhatsAppDisconnectedNotifier
{
    Task NotifyAsync(string instanceName, string connectionState);
}
