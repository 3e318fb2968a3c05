/*
 * Keeps insurer users in line with their provider when a local entity-change event for a provider
 * fires. Inside the provider's tenant it loads every insurer user linked to that provider. For
 * each one, it copies the provider name across if it differs, saves the user, and publishes a
 * distributed change event. A deleted provider is passed on as null in those events.
 */
using Melteria.Management.EventArgs;
using Melteria.Masterdata.Provider;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.InsurerUser
{
    public class ProviderChangedInsurerUserHandler
        : ILocalEventHandler<EntityChangedEventData<ProviderEntity>>,
            ITransientDependency
    {

        private readonly IRepository<InsurerUserEntity, Guid> Repository;
        private readonly IDistributedEventBus DistributedEventBus;
        private readonly ICurrentTenant CurrentTenant;

        public ProviderChangedInsurerUserHandler(
            IRepository<InsurerUserEntity, Guid> repository,
            IDistributedEventBus distributedEventBus,
            ICurrentTenant currentTenant)
        {
            Repository = repository;
            DistributedEventBus = distributedEventBus;
            CurrentTenant = currentTenant;
        }

        public async Task HandleEventAsync(EntityChangedEventData<ProviderEntity> eventData)
        {
            var provider = eventData.Entity;
            // Current is null when the event is a deletion or the provider is flagged as deleted,
            // so the published events carry no provider. The provider's id, tenant and name below
            // still come from the entity itself.
            var current = eventData is EntityDeletedEventData<ProviderEntity> || provider.IsDeleted ? null : eventData.Entity;

            using (CurrentTenant.Change(provider.TenantId))
            {
                // The repository query runs inside the provider's tenant, so it finds the insurer
                // users stored for that tenant.
                var insurerUsers = await Repository.GetListAsync(x => x.ProviderId == provider.Id);
                foreach (var user in insurerUsers)
                {
                    // A user is saved only when the name actually differs, which avoids an update
                    // for every change event.
                    if (user.ProviderName != provider.Name)
                    {
                        user.SetProviderName(provider.Name);
                        await Repository.UpdateAsync(user);
                    }
                    // An event is published for every linked user, including users whose name was
                    // already correct.
                    await DistributedEventBus.PublishAsync(user.ToInsurerUserChangedEto(current));
                }
            }
        }
    }
}
