/*
 * Turns a distributed "branch created" event into a saved branch entity, working inside the tenant
 * named by the event. The handler opens a logging scope first, then switches the tenant, then
 * starts its own unit of work. Inside that unit of work it builds the entity from the event's data
 * and passes it to the branch manager. The work is committed only when the manager reports
 * success. Any exception is logged as critical and rethrown to the event bus.
 */
using Melteria.Management.Branch;
using Melteria.Management.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.EventHandlers.Branch;

public class PacsBranchCreatedEventHandler
    : IDistributedEventHandler<PacsBranchCreatedEto>,
        ITransientDependency
{
    private readonly ICurrentTenant CurrentTenant;
    private readonly IAbpLazyServiceProvider LazyServiceProvider;
    private readonly IBranchManager BranchManager;
    private ILogger<PacsBranchCreatedEventHandler> Logger { get; set; }
    private readonly IUnitOfWorkManager UnitOfWorkManager;
    public PacsBranchCreatedEventHandler(
        ICurrentTenant currentTenant,
        IAbpLazyServiceProvider lazyServiceProvider,
        IBranchManager branchManager,
        ILogger<PacsBranchCreatedEventHandler> logger,
        IUnitOfWorkManager unitOfWorkManager)
    {
        CurrentTenant = currentTenant;
        LazyServiceProvider = lazyServiceProvider;
        BranchManager = branchManager;
        Logger = logger;
        UnitOfWorkManager = unitOfWorkManager;
    }

    public async Task HandleEventAsync(PacsBranchCreatedEto eventData)
    {
        try
        {
            // Every log line written inside this block carries the handler name, a correlation id
            // and the branch id, for logging providers that support scopes.
            using (Logger.BeginScope(GetScopeInformation(eventData.BranchId)))
            {
                Logger.LogInformation("PacsBranchCreatedEventHandler Begin, Service : {service}, Method : {method}", nameof(PacsBranchCreatedEventHandler), "HandleEventAsync");

                // The tenant is switched before the unit of work begins, so the unit of work and
                // the branch it writes are bound to the event's tenant. requiresNew keeps the work
                // apart from any unit of work the caller already has open.
                using (CurrentTenant.Change(eventData.TenantId))
                using (var uow = UnitOfWorkManager.Begin(requiresNew: true))
                {
                    // The event data is turned into creation arguments, then into an entity, and
                    // the manager persists that entity and returns a result object rather than
                    // throwing.
                    var args = eventData.ToCreateBranchArgs();
                    var branch = BranchEntity.Create(args);
                    var result = await BranchManager.CreateAsync(branch);
                    if (result.IsSuccess)
                    {
                        Logger.LogInformation("Branch Created Successfully, Servive: {service}, Method: {method}", nameof(PacsBranchCreatedEventHandler), "HandleEventAsync");
                    }
                    else
                    {
                        // Throwing here skips CompleteAsync, so the unit of work is disposed
                        // without being committed. For example, errors "Name required" and "Code
                        // taken" produce the message "Name required, Code taken".
                        throw new AbpException(string.Join(", ", result.Errors.Select(x => x.Message)));
                    }
                    // Commits the new branch. This is reached only on the success path.
                    await uow.CompleteAsync();
                }

                Logger.LogInformation("PacsBranchCreatedEventHandler End, Service : {service}, Method : {method}", nameof(PacsBranchCreatedEventHandler), "HandleEventAsync");
            }
        }
        catch (Exception ex)
        {
            // The bare throw rethrows the exception with its stack trace intact, so the event bus
            // still sees the handling as failed.
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(PacsBranchCreatedEventHandler), "HandleEventAsync");
            throw;
        }
    }

    private Dictionary<string, string> GetScopeInformation(Guid branchId)
    {
        // A new correlation id is made on each call, so one delivery of the event can be traced
        // across its log lines.
        return new()
        {
            { "HandlerName", nameof(PacsBranchCreatedEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "BranchId", branchId.ToString() }
        };
    }
}
