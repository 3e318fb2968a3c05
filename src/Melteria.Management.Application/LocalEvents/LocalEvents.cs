/*
 * Every local event handler that derives from this base runs inside a logging scope, a tenant
 * switch and an optional user switch before the subclass's ProcessEventAsync is called.
 * HandleEventAsync looks up the tenant through the tenant store, using the event's tenant name or
 * tenant id. It changes the current tenant, and the current principal when the event carries a
 * user, only for the duration of processing, then logs the serialized event. Failures are logged
 * as critical, with validation errors joined into one comma-separated string, and rethrown so the
 * event bus still sees them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Validation;

namespace Melteria.Management;

public abstract class LocalEventHandlerBase<TClass, TEto> : ILocalEventHandler<TEto>, ITransientDependency where TEto : IBaseArgsEto
{
    /// <summary>
    /// Set by the container through property injection; every protected service accessor below
    /// resolves from it on first use.
    /// </summary>
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
    /// <summary>
    /// Captured once per instance and written into log fields; Logger also uses TClass as its
    /// category.
    /// </summary>
    private string HandlerTypeName = typeof(TClass).Name;
    private string EventTypeName = typeof(TEto).Name;
    protected ILogger<TClass> Logger => LazyServiceProvider.LazyGetRequiredService<ILogger<TClass>>();
    protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    protected ICurrentPrincipalAccessor CurrentPrincipalAccessor => LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();
    protected Common.PlatformOptions PlatformOptions => LazyServiceProvider.LazyGetRequiredService<Microsoft.Extensions.Options.IOptions<Common.PlatformOptions>>().Value;
    protected ITenantStore TenantStore => LazyServiceProvider.LazyGetRequiredService<ITenantStore>();
    protected ITenantNormalizer TenantNormalizer => LazyServiceProvider.LazyGetRequiredService<ITenantNormalizer>();

    public virtual async Task HandleEventAsync(TEto eventData)
    {
        using var _ = Logger.BeginScope(GetScopeInformation(eventData));

        try
        {
            Logger.LogDebug("{service} Begin, Service : {service}, Method : {method}", this.HandlerTypeName, this.HandlerTypeName, nameof(HandleEventAsync));
            TenantConfiguration tenant = null;

            // An event may implement both tenant interfaces; the id lookup runs second, so its
            // result replaces the name lookup's, even when it finds nothing.
            if (eventData is IEventWithTenantName eventWithTenantName)
            {
                var tenantName = eventWithTenantName.TenantName;
                tenant = await TenantStore.FindAsync(TenantNormalizer.NormalizeName(tenantName));
            }

            if (eventData is IEventWithTenantId eventWithTenantId)
            {
                var tenantId = eventWithTenantId.TenantId;
                tenant = await TenantStore.FindAsync(tenantId);
            }
            // A null tenant, either because no tenant interface matched or because the store found
            // nothing, switches to the host side for this scope.
            using (CurrentTenant.Change(tenant?.Id))
            {
                if (eventData is IEventWithCurrentUser eventWithCurrentUser)
                {
                    // The principal change lasts only for this one call; CurrentUser must be
                    // non-null whenever the event implements IEventWithCurrentUser.
                    using (CurrentPrincipalAccessor.Change(eventWithCurrentUser.CurrentUser.Id, eventWithCurrentUser.CurrentUser.UserName))
                    {
                        await ProcessEventAsync(eventData, tenant?.Name);
                    }
                }
                else
                {
                    await ProcessEventAsync(eventData, tenant?.Name);
                }
            }

            // Reached only after processing succeeds, so failed events are not serialized here.
            Logger.LogDebug("Event data : {eventData} Sent: {event} From Service : {service}, Method : {method}", JsonConvert.SerializeObject(eventData), this.EventTypeName, this.HandlerTypeName, nameof(HandleEventAsync));
            Logger.LogDebug("{service} End, Service : {service}, Method : {method}", this.HandlerTypeName, this.HandlerTypeName, nameof(HandleEventAsync));
        }
        catch (Exception ex)
        {
            // Both branches rethrow with a bare throw, which keeps the original stack trace; only
            // the logged error text differs.
            if (ex is AbpValidationException)
            {
                var validationException = ex as AbpValidationException;
                Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", validationException?.ValidationErrors?.Select(x => x.ErrorMessage).ToArray()?.JoinAsString(","), this.HandlerTypeName, nameof(HandleEventAsync));
                throw;
            }
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, this.HandlerTypeName, nameof(HandleEventAsync));
            throw;
        }
    }

    /// <summary>
    /// Virtual so subclasses can add scope fields; the correlation id is a fresh GUID for each
    /// handled event, not one taken from the event data.
    /// </summary>
    protected virtual Dictionary<string, string> GetScopeInformation(TEto eventData)
    {
        return new Dictionary<string, string>()
        {
            { "HandlerName", HandlerTypeName },
            { "CorrelationId", Guid.NewGuid().ToString()}
        };
    }

    /// <summary>
    /// Runs inside the tenant and principal scopes; tenantName is the resolved tenant's Name, or
    /// null when no tenant was found.
    /// </summary>
    public abstract Task ProcessEventAsync(TEto eventData, string tenantName);
}
