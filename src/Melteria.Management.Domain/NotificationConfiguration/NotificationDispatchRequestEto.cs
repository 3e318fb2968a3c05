using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>Another service asks this one to dispatch a notification of the tenant.</summary>
public class NotificationDispatchRequestEto
{
    public Guid? TenantId { get; set; }
    public string NotificationName { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
    public NotificationSeverity Severity { get; set; } = NotificationSeverity.Info;
}
