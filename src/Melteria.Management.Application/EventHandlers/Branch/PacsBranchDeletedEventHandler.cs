/*
 * Removes a branch when a distributed "branch deleted" event arrives, inside the tenant named by
 * the event. The steps follow the create handler: a logging scope, then the tenant switch, then a
 * new unit of work. In that unit of work the branch manager deletes the branch by its id. The unit
 * of work is then completed. Exceptions are logged as critical and rethrown.
 */
using Melteria.Management.Branch;
using Melteria.Management.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Management.EventHandlers.Branch;

public class PacsBranchDeletedEventEventHandler
    : IDistributedEventHandler<PacsBranchDeletedEventEto>,
        ITransientDependency
{
    private readonly ICurrentTenant CurrentTenant;
    private readonly IAbpLazyServiceProvider LazyServiceProvider;
    private readonly IBranchManager BranchManager;
    private ILogger<PacsBranchDeletedEventEventHandler> Logger { get; set; }
    private readonly IUnitOfWorkManager UnitOfWorkManager;
    public PacsBranchDeletedEventEventHandler(
        ICurrentTenant currentTenant,
        IAbpLazyServiceProvider lazyServiceProvider,
        IBranchManager branchManager,
        ILogger<PacsBranchDeletedEventEventHandler> logger,
        IUnitOfWorkManager unitOfWorkManager)
    {
        CurrentTenant = currentTenant;
        LazyServiceProvider = lazyServiceProvider;
        BranchManager = branchManager;
        Logger = logger;
        UnitOfWorkManager = unitOfWorkManager;
    }

    public async Task HandleEventAsync(PacsBranchDeletedEventEto eventData)
    {
        try
        {
            // The scope attaches the handler name, a per-call correlation id and the branch id to
            // every log entry in the block.
            using (Logger.BeginScope(GetScopeInformation(eventData.BranchId)))
            {
                Logger.LogInformation("PacsBranchDeletedEventEventHandler Begin, Service : {service}, Method : {method}", nameof(PacsBranchDeletedEventEventHandler), "HandleEventAsync");

                // The tenant must change before Begin, so the new unit of work runs against the
                // event's tenant rather than whatever tenant is ambient.
                using (CurrentTenant.Change(eventData.TenantId))
                using (var uow = UnitOfWorkManager.Begin(requiresNew: true))
                {
                    // Only the branch id from the event is used. The manager returns a result
                    // object, and only a successful result is logged.
                    var result = await BranchManager.DeleteAsync(eventData.BranchId);
                    if (result.IsSuccess)
                    {
                        Logger.LogInformation("Branch Deleted Successfully, Servive: {service}, Method: {method}", nameof(PacsBranchDeletedEventEventHandler), "HandleEventAsync");
                    }
                    // The unit of work is committed whichever way the result came out. Only an
                    // exception skips this line and leaves the work uncommitted.
                    await uow.CompleteAsync();
                }

                Logger.LogInformation("PacsBranchDeletedEventEventHandler End, Service : {service}, Method : {method}", nameof(PacsBranchDeletedEventEventHandler), "HandleEventAsync");
            }
        }
        catch (Exception ex)
        {
            // The event is logged with its message and then rethrown unchanged, so the bus still
            // records the delivery as failed.
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(PacsBranchDeletedEventEventHandler), "HandleEventAsync");
            throw;
        }
    }

    private Dictionary<string, string> GetScopeInformation(Guid branchId)
    {
        // The correlation id is new on every call and is not taken from the event.
        return new()
        {
            { "HandlerName", nameof(PacsBranchDeletedEventEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "BranchId", branchId.ToString() }
        };
    }
}
