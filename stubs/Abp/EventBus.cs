// Stand-in for ABP Framework (Volo.Abp.EventBus, Volo.Abp.Caching): the local event bus (handlers of the event's type or a base
// type), the distributed event bus in process as ABP runs it without a broker (published when the current unit of work
// completes, each handler in its own scope and unit of work; an event with no handler here is logged as sent to other
// services), and the typed distributed cache over Microsoft's IDistributedCache.
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler;

    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    internal static class EventHandlerInvoker
    {
        public static IEnumerable<Type> HandlerServiceTypes(Type handlerDefinition, Type eventType)
        {
            for (var type = eventType; type != null && type != typeof(object); type = type.BaseType)
            {
                yield return handlerDefinition.MakeGenericType(type);
            }
        }

        public static Task InvokeAsync(Type handlerServiceType, object handler, object eventData)
            => (Task)handlerServiceType.GetMethod("HandleEventAsync")!.Invoke(handler, [eventData])!;
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync(object eventData);
    }

    public class LocalEventBus(IServiceScopeFactory scopeFactory) : ILocalEventBus, ISingletonDependency
    {
        /// <summary>
        /// Calls handlers at once, with no onUnitOfWorkComplete option, unlike ABP's local bus,
        /// which by default waits for the current unit of work to complete.
        /// </summary>
        public async Task PublishAsync(object eventData)
        {
            using var scope = scopeFactory.CreateScope();
            foreach (var serviceType in EventHandlerInvoker.HandlerServiceTypes(typeof(ILocalEventHandler<>), eventData.GetType()))
            {
                foreach (var handler in scope.ServiceProvider.GetServices(serviceType))
                {
                    await EventHandlerInvoker.InvokeAsync(serviceType, handler!, eventData);
                }
            }
        }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    public class LocalDistributedEventBus(
        IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, ILogger<LocalDistributedEventBus> logger)
        : IDistributedEventBus, ISingletonDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            if (onUnitOfWorkComplete && unitOfWorkManager.Current != null)
            {
                unitOfWorkManager.Current.OnCompleted(() => DispatchAsync(eventType, eventData));
                return Task.CompletedTask;
            }
            return DispatchAsync(eventType, eventData);
        }

        private async Task DispatchAsync(Type eventType, object eventData)
        {
            var handled = false;
            foreach (var serviceType in EventHandlerInvoker.HandlerServiceTypes(typeof(IDistributedEventHandler<>), eventType))
            {
                int count;
                using (var probe = scopeFactory.CreateScope())
                {
                    count = probe.ServiceProvider.GetServices(serviceType).Count();
                }
                for (var i = 0; i < count; i++)
                {
                    handled = true;
                    using var scope = scopeFactory.CreateScope();
                    var handler = scope.ServiceProvider.GetServices(serviceType).ElementAt(i)!;
                    try
                    {
                        using var uow = unitOfWorkManager.Begin(requiresNew: true);
                        await EventHandlerInvoker.InvokeAsync(serviceType, handler, eventData);
                        await uow.CompleteAsync();
                    }
                    catch (Exception exception)
                    {
                        logger.LogError(exception, "{Handler} failed to handle {EventType}", handler.GetType().Name, eventType.Name);
                    }
                }
            }
            if (!handled)
            {
                logger.LogInformation("Distributed event {EventType} has no handler in this service; sent to other services: {EventData}",
                    eventType.Name, JsonConvert.SerializeObject(eventData));
            }
        }
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(string key);
        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null);
        Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null);
        Task RemoveAsync(string key);
    }

    public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        /// <summary>
        /// Uses the item type's full name as it is, with no prefix, tenant part or CacheName
        /// attribute, unlike ABP, which also drops a trailing CacheItem from the name.
        /// </summary>
        private static string Normalize(string key) => $"c:{typeof(TCacheItem).FullName},k:{key}";

        public async Task<TCacheItem> GetAsync(string key)
        {
            var json = await cache.GetStringAsync(Normalize(key));
            return json == null ? null : JsonConvert.DeserializeObject<TCacheItem>(json);
        }

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null)
            => cache.SetStringAsync(Normalize(key), JsonConvert.SerializeObject(value), options ?? new DistributedCacheEntryOptions());

        /// <summary>
        /// No lock, so concurrent misses each run the factory, unlike ABP, which serializes
        /// GetOrAdd and checks the cache again.
        /// </summary>
        public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null)
        {
            var item = await GetAsync(key);
            if (item == null)
            {
                item = await factory();
                await SetAsync(key, item, optionsFactory?.Invoke());
            }
            return item;
        }

        public Task RemoveAsync(string key) => cache.RemoveAsync(Normalize(key));
    }
}
