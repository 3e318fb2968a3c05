/*
 * Per-tenant cache entry holding connection status, a count of consecutive down polls and an
 * alerted flag.
 */
namespace Melteria.Management.Notifications;

public class WhatsAppConnectionStateCacheItem
{
    public bool IsConnected { get; set; }
    public int ConsecutiveDownPolls { get; set; }
    public bool Alerted { get; set; }

    /// <summary>
    /// A null tenant id maps to "WhatsAppConnectionState:host", so the host has its own entry.
    /// </summary>
    public static string CalculateKey(Guid? tenantId) => "WhatsAppConnectionState:" + (tenantId?.ToString() ?? "host");
}
