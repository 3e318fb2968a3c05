/*
 * Tenant-scoped, audited switch for one combination of notification name, handler type and user
 * reference type. Only the enabled flag can change after construction.
 */
using Dignite.Abp.Notifications;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.NotificationConfiguration;

/// <summary>Whether a notification goes by a handler type (e-mail, SMS, ...) to the user that a property of its data names.</summary>
public class NotificationConfigurationEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for the ORM to materialize rows.
    /// </summary>
    protected NotificationConfigurationEntity() { }

    /// <summary>
    /// A new configuration is enabled unless isEnabled is false, and the caller supplies the tenant
    /// id.
    /// </summary>
    public NotificationConfigurationEntity(Guid id, Guid? tenantId, string notificationName, NotificationHandlerType handlerType,
        UserReferenceType userReferenceType, bool isEnabled = true) : base(id)
    {
        TenantId = tenantId;
        NotificationName = notificationName;
        HandlerType = handlerType;
        UserReferenceType = userReferenceType;
        IsEnabled = isEnabled;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual string NotificationName { get; protected set; }
    public virtual NotificationHandlerType HandlerType { get; protected set; }
    public virtual UserReferenceType UserReferenceType { get; protected set; }
    public virtual bool IsEnabled { get; protected set; }

    /// <summary>
    /// The identifying fields stay fixed, so disabling keeps the row and it can be re-enabled
    /// later.
    /// </summary>
    public void SetEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }
}
