// Stand-in for ABP Framework (Volo.Abp.EntityFrameworkCore): the base DbContext with ABP's concepts (tenant and soft-delete
// filters, creation/modification audit, TenantId on insert, ExtraProperties as JSON, concurrency stamps, entity change events on
// the local bus after saving) and the generic repository working on the ambient unit of work's DbContext.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IAbpEfCoreDbContext
    {
        IServiceProvider ServiceProvider { get; }

        /// <summary>Called by the unit of work that creates the context.</summary>
        void Initialize(IServiceProvider serviceProvider);
    }

    public static class AbpDbContextOptions
    {
        /// <summary>The DbContext that the generic repositories, stores and the Identity stores work on.</summary>
        public static Type DefaultDbContextType { get; set; }
    }

    public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options), IAbpEfCoreDbContext
        where TDbContext : DbContext
    {
        public IServiceProvider ServiceProvider { get; private set; }

        /// <summary>Also sets CreationTime as soon as a new entity is tracked, as ABP does (not only when saving).</summary>
        public void Initialize(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            ChangeTracker.Tracked += (_, e) =>
            {
                if (e.Entry.State == EntityState.Added && !e.Entry.Metadata.IsOwned())
                {
                    SetIfDefault(e.Entry, nameof(IHasCreationTime.CreationTime), DateTime.Now);
                }
            };
        }

        protected Guid? CurrentTenantId => ServiceProvider?.GetService<ICurrentTenant>()?.Id;

        public void ConfigureAbpConcepts<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            var builder = modelBuilder.Entity<TEntity>();
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                // Both filters are fixed parts of the model, with no IDataFilter to switch them
                // off for a scope as in ABP; only EF Core's IgnoreQueryFilters gets around them.
                builder.HasQueryFilter("SoftDelete", e => !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted)));
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                builder.HasQueryFilter("MultiTenant", e => EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
            }
            if (typeof(IHasExtraProperties).IsAssignableFrom(typeof(TEntity)))
            {
                builder.Property<ExtraPropertyDictionary>(nameof(IHasExtraProperties.ExtraProperties))
                    .HasConversion(
                        v => JsonConvert.SerializeObject(v),
                        s => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(s) ?? new ExtraPropertyDictionary(),
                        new ValueComparer<ExtraPropertyDictionary>(
                            (a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
                            v => JsonConvert.SerializeObject(v).GetHashCode(),
                            v => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(JsonConvert.SerializeObject(v))));
            }
            if (typeof(IHasConcurrencyStamp).IsAssignableFrom(typeof(TEntity)))
            {
                builder.Property<string>(nameof(IHasConcurrencyStamp.ConcurrencyStamp)).IsConcurrencyToken().HasMaxLength(40);
            }
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            var events = ApplyAbpConcepts();
            int result;
            try
            {
                result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            }
            catch (DbUpdateConcurrencyException exception)
            {
                throw new AbpDbConcurrencyException(exception.Message, exception);
            }
            var localEventBus = ServiceProvider?.GetService<ILocalEventBus>();
            if (localEventBus != null && events.Count > 0)
            {
                foreach (var eventData in events)
                {
                    await localEventBus.PublishAsync(eventData);
                }
                if (ChangeTracker.HasChanges())
                {
                    result += await SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
                }
            }
            return result;
        }

        private List<object> ApplyAbpConcepts()
        {
            var now = DateTime.Now;
            var events = new List<object>();
            foreach (var entry in ChangeTracker.Entries().Where(e => !e.Metadata.IsOwned()).ToList())
            {
                var eventType = typeof(EntityUpdatedEventData<>);
                switch (entry.State)
                {
                    case EntityState.Added:
                        // Only CreatorId and TenantId are filled on insert and only
                        // LastModificationTime on update; no LastModifierId, DeleterId or
                        // DeletionTime is written, unlike ABP's context.
                        SetIfDefault(entry, nameof(IMayHaveCreator.CreatorId), ServiceProvider?.GetService<ICurrentUser>()?.Id);
                        if (entry.Entity is IMultiTenant)
                        {
                            SetIfDefault(entry, nameof(IMultiTenant.TenantId), CurrentTenantId);
                        }
                        eventType = typeof(EntityCreatedEventData<>);
                        break;
                    case EntityState.Deleted when entry.Entity is ISoftDelete:
                        entry.State = EntityState.Modified;
                        entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue = true;
                        eventType = typeof(EntityDeletedEventData<>);
                        break;
                    case EntityState.Deleted:
                        eventType = typeof(EntityDeletedEventData<>);
                        break;
                    case EntityState.Modified:
                        if (entry.Entity is IHasModificationTime)
                        {
                            entry.Property(nameof(IHasModificationTime.LastModificationTime)).CurrentValue = now;
                        }
                        if (entry.Entity is ISoftDelete && (bool)entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue!)
                        {
                            eventType = typeof(EntityDeletedEventData<>);
                        }
                        break;
                    default:
                        continue;
                }
                // The new stamp is checked only against the value EF Core loaded, not against a
                // stamp the caller set on the entity, unlike ABP, which first makes the entity's
                // current stamp the original value.
                if (entry.Entity is IHasConcurrencyStamp stamped && entry.State == EntityState.Modified)
                {
                    stamped.ConcurrencyStamp = Guid.NewGuid().ToString("N");
                }
                events.Add(Activator.CreateInstance(eventType.MakeGenericType(entry.Metadata.ClrType), entry.Entity)!);
            }
            return events;
        }

        private static void SetIfDefault(EntityEntry entry, string propertyName, object value)
        {
            var property = entry.Metadata.FindProperty(propertyName);
            if (property == null || value == null)
            {
                return;
            }
            var current = entry.Property(propertyName).CurrentValue;
            if (current == null || current.Equals(Activator.CreateInstance(property.ClrType.IsValueType ? property.ClrType : typeof(object))))
            {
                entry.Property(propertyName).CurrentValue = value;
            }
        }
    }

    /// <summary>Runs the context's OnModelCreating, then applies ABP's concepts to every entity type, as ABP's base context does.</summary>
    public class AbpModelCustomizer(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            modelBuilder.Ignore<ExtraPropertyDictionary>();
            var configure = context.GetType().GetMethod("ConfigureAbpConcepts");
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => !t.IsOwned() && t.BaseType == null).ToList())
            {
                configure?.MakeGenericMethod(entityType.ClrType).Invoke(context, [modelBuilder]);
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>Registers the application's DbContext: options, the ABP model customizer, and the context itself as the
        /// current unit of work's instance (also as <see cref="DbContext"/> for the Identity stores).</summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
            where TDbContext : DbContext
        {
            // A static setting, so every generic repository uses the last context registered here,
            // unlike ABP, which resolves each entity's context from its registrations.
            AbpDbContextOptions.DefaultDbContextType = typeof(TDbContext);
            services.AddSingleton(sp =>
            {
                var builder = new DbContextOptionsBuilder<TDbContext>();
                optionsAction(builder);
                builder.ReplaceService<IModelCustomizer, AbpModelCustomizer>();
                return builder.Options;
            });
            services.AddSingleton<DbContextOptions>(sp => sp.GetRequiredService<DbContextOptions<TDbContext>>());
            services.AddTransient(sp => (TDbContext)UnitOfWorkManager.CurrentUnitOfWork.GetDbContext(typeof(TDbContext)));
            services.AddTransient<DbContext>(sp => sp.GetRequiredService<TDbContext>());
            return services;
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    /// <summary>The generic repository: works on the DbContext of the ambient unit of work.</summary>
    public class EfCoreRepository<TEntity, TKey> : IRepository<TEntity, TKey>, ITransientDependency
        where TEntity : class, IEntity<TKey>
    {
        protected DbContext DbContext => (UnitOfWorkManager.CurrentUnitOfWork
                                          ?? throw new AbpException("A DbContext can only be created inside a unit of work!"))
            .GetDbContext(AbpDbContextOptions.DefaultDbContextType);

        public Task<DbSet<TEntity>> GetDbSetAsync() => Task.FromResult(DbContext.Set<TEntity>());

        public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());

        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            var query = await GetQueryableAsync();
            foreach (var selector in propertySelectors)
            {
                query = query.Include(selector);
            }
            return query;
        }

        public async Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).AnyAsync(predicate, cancellationToken);

        /// <summary>
        /// includeDetails is ignored, so no navigation properties are loaded, unlike ABP, which
        /// applies the entity's default details.
        /// </summary>
        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await DbContext.Set<TEntity>().FindAsync([id], cancellationToken);

        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        /// <summary>
        /// includeDetails is ignored here too, unlike ABP's repository, which includes the entity's
        /// details when it is true.
        /// </summary>
        public async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).ToListAsync(cancellationToken);

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            await SaveIfAsync(autoSave, cancellationToken);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached)
            {
                DbContext.Update(entity);
            }
            await SaveIfAsync(autoSave, cancellationToken);
            return entity;
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbContext.Set<TEntity>().Remove(entity);
            await SaveIfAsync(autoSave, cancellationToken);
        }

        public async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        private Task SaveIfAsync(bool autoSave, CancellationToken cancellationToken)
            => autoSave ? DbContext.SaveChangesAsync(cancellationToken) : Task.CompletedTask;
    }
}
