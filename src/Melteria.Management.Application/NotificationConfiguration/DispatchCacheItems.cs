using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>
/// Cached snapshot of the enabled notification configuration rows for a single
/// (tenant, notificationName) pair. The dispatcher resolves users per recipient row
/// from this snapshot.
/// </summary>
public class DispatchConfigurationCacheItem
{
    public List<DispatchConfigurationEntry> Entries { get; set; } = [];
}

/// <summary>
/// A single cached configuration row: which delivery kind to use and which
/// NotificationData property identifies the recipient.
/// </summary>
public class DispatchConfigurationEntry
{
    public NotificationHandlerType HandlerType { get; set; }
    public UserReferenceType UserReferenceType { get; set; }
}
