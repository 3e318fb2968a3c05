namespace Melteria.Management.Notifications;

public class WhatsAppConnectionStateCacheItem
{
    public bool IsConnected { get; set; }
    public int ConsecutiveDownPolls { get; set; }
    public bool Alerted { get; set; }
}
