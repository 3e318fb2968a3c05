/*
 * Applies a distributed branch-updated event as an upsert in that event's tenant. It opens a log
 * scope, switches to the event's tenant and starts a new unit of work. It then checks whether a
 * branch with the event's id exists, and either creates one from mapped create args or updates the
 * loaded branch with mapped update args through the branch manager. A failed manager result
 * becomes an exception, so the unit of work is not completed. Any exception is logged as critical
 * and rethrown.
 */
using Melteria.Management.Args.Branch;
using Melteria.Management.Branch;
using Melteria.Management.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Management.EventHandlers.Branch
{
    public class PacsBranchUpdatedEventHandler : IDistributedEventHandler<PacsBranchUpdatedEto>, ITransientDependency
    {
        private readonly ICurrentTenant CurrentTenant;
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly IBranchManager BranchManager;
        private ILogger<PacsBranchUpdatedEventHandler> Logger;
        private readonly IUnitOfWorkManager UnitOfWorkManager;
        private IRepository<BranchEntity, Guid> Repository;

        public PacsBranchUpdatedEventHandler(ICurrentTenant currentTenant, IAbpLazyServiceProvider lazyServiceProvider, IBranchManager branchManager, ILogger<PacsBranchUpdatedEventHandler> logger, IUnitOfWorkManager unitOfWorkManager, IRepository<BranchEntity, Guid> repository)
        {
            CurrentTenant = currentTenant;
            LazyServiceProvider = lazyServiceProvider;
            BranchManager = branchManager;
            Logger = logger;
            UnitOfWorkManager = unitOfWorkManager;
            Repository = repository;
        }

        public async Task HandleEventAsync(PacsBranchUpdatedEto eventData)
        {
            try
            {
                // Every log entry written inside this scope carries the handler name, a fresh
                // correlation id and the branch id.
                using (Logger.BeginScope(GetScopeInformation(eventData.BranchId)))
                {
                    Logger.LogInformation("PacsBranchUpdatedEventHandler Begin, Service : {service}, Method : {method}", nameof(PacsBranchUpdatedEventHandler), nameof(HandleEventAsync));
                    // The tenant switch wraps the unit of work, so the existence check, create and
                    // update all run against the event's tenant. Disposing it restores the
                    // previous tenant.
                    using (CurrentTenant.Change(eventData.TenantId))
                    {
                        // requiresNew gives the handler its own unit of work, apart from any
                        // ambient one. Its changes are committed only by CompleteAsync, so a throw
                        // before that call leaves them uncommitted.
                        using var uow = UnitOfWorkManager.Begin(requiresNew: true);

                        // Existence alone chooses create or update. If the same event arrives
                        // twice for a new branch, the first delivery creates it and the second
                        // updates it.
                        var isExist = await Repository.AnyAsync(x => x.Id == eventData.BranchId);
                        if (!isExist)
                        {
                            //Create
                            var args = BranchMapper.ToCreateBranchArgs(eventData);
                            var createResult = await BranchManager.CreateAsync(BranchEntity.Create(args));
                            if (createResult.IsSuccess)
                            {
                                Logger.LogInformation("Branch Created Successfully, Servive: {service}, Method: {method}", nameof(PacsBranchUpdatedEventHandler), nameof(HandleEventAsync));
                            } 
                            else
                            {
                                // Error messages are joined with ", ", so errors "A" and "B" give
                                // the exception message "A, B".
                                throw new AbpException(string.Join(", ", createResult.Errors.Select(x => x.Message)));
                            }
                        }
                        else
                        {
                            //Update
                            var branch = (await BranchManager.GetAsync(eventData.BranchId)).Value;
                            var args = BranchMapper.ToUpdateBranchArgs(eventData);
                            var updateResult = await BranchManager.UpdateAsync(branch, args);
                            if (updateResult.IsSuccess)
                            {
                                Logger.LogInformation("Branch Updated Successfully, Servive: {service}, Method: {method}", nameof(PacsBranchUpdatedEventHandler), nameof(HandleEventAsync));
                            }
                            else
                            {
                                throw new AbpException(string.Join(", ", updateResult.Errors.Select(x => x.Message)));
                            }
                        }

                        // This commit is reached only after a successful create or update, because
                        // both failure paths throw first.
                        await uow.CompleteAsync();
                    }

                    Logger.LogInformation("PacsBranchUpdatedEventHandler End, Service : {service}, Method : {method}", nameof(PacsBranchUpdatedEventHandler), nameof(HandleEventAsync));
                }
            }
            catch (Exception ex)
            {
                Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(PacsBranchUpdatedEventHandler), nameof(HandleEventAsync));
                // A bare throw keeps the original stack trace and passes the failure on to the
                // event bus caller after it has been logged.
                throw;
            }

        }

        /// <summary>
        /// A new correlation id is made on each call, so it links the log lines of a single
        /// handling attempt only, not of repeated deliveries.
        /// </summary>
        private Dictionary<string, string> GetScopeInformation(Guid branchId)
        {
            return new Dictionary<string, string>()
            {
                {"HandlerName", "PacsBranchUpdatedEventHandler" },
                {"CorrelationId", Guid.NewGuid().ToString() },
                {"BranchId", branchId.ToString() }
            };
        }


    }
}
