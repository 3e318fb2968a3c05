// Stand-in for ABP Framework (Volo.Abp.Ddd.Domain, Volo.Abp.Data, Volo.Abp.Auditing.Contracts, Volo.Abp.MultiTenancy.Abstractions):
// entities, auditing interfaces, extra properties, entity change events and the repository contract.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Volo.Abp.Auditing;
using Volo.Abp.Data;

namespace Volo.Abp
{
    public interface ISoftDelete
    {
        bool IsDeleted { get; }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }

    public interface IMayHaveCreator
    {
        Guid? CreatorId { get; }
    }

    public interface IHasModificationTime
    {
        DateTime? LastModificationTime { get; }
    }
}

namespace Volo.Abp.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object>;

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static T GetProperty<T>(this IHasExtraProperties source, string name, T defaultValue = default)
        {
            if (!source.ExtraProperties.TryGetValue(name, out var value) || value == null)
            {
                return defaultValue;
            }
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }

        /// <summary>
        /// Has no validate argument and checks no extension property rules, unlike ABP's
        /// SetProperty, which validates by default.
        /// </summary>
        public static TSource SetProperty<TSource>(this TSource source, string name, object value) where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        protected Entity() { }

        protected Entity(TKey id) => Id = id;

        public virtual TKey Id { get; protected set; }
    }

    /// <summary>
    /// Keeps no local or distributed event lists, unlike ABP's aggregate roots, which offer
    /// AddLocalEvent and AddDistributedEvent.
    /// </summary>
    public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties, IHasConcurrencyStamp
    {
        protected AggregateRoot() { }

        protected AggregateRoot(TKey id) : base(id) { }

        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
    }

    public class EntityNotFoundException(Type entityType, object id)
        : AbpException($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
    {
        public Type EntityType { get; } = entityType;
        public object Id { get; } = id;
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime, IMayHaveCreator
    {
        protected CreationAuditedEntity() { }

        protected CreationAuditedEntity(TKey id) : base(id) { }

        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
    }

    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime, IMayHaveCreator
    {
        protected CreationAuditedAggregateRoot() { }

        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }

        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
    }

    /// <summary>
    /// Has no LastModifierId, DeleterId or DeletionTime, unlike ABP's full-audited root, so nothing
    /// records who changed or deleted the entity, or when it was deleted.
    /// </summary>
    public abstract class FullAuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, IHasModificationTime, ISoftDelete
    {
        protected FullAuditedAggregateRoot() { }

        protected FullAuditedAggregateRoot(TKey id) : base(id) { }

        public virtual DateTime? LastModificationTime { get; protected set; }
        public virtual bool IsDeleted { get; set; }
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    public class EntityEventData<TEntity>(TEntity entity)
    {
        public TEntity Entity { get; } = entity;
    }

    public class EntityChangedEventData<TEntity>(TEntity entity) : EntityEventData<TEntity>(entity);

    public class EntityCreatedEventData<TEntity>(TEntity entity) : EntityChangedEventData<TEntity>(entity);

    public class EntityUpdatedEventData<TEntity>(TEntity entity) : EntityChangedEventData<TEntity>(entity);

    public class EntityDeletedEventData<TEntity>(TEntity entity) : EntityChangedEventData<TEntity>(entity);
}

namespace Volo.Abp.Domain.Services
{
    /// <summary>
    /// Empty base with no lazy service provider, GuidGenerator, Clock or current tenant, unlike
    /// ABP's DomainService.
    /// </summary>
    public abstract class DomainService : Volo.Abp.DependencyInjection.ITransientDependency;
}

namespace Volo.Abp.Domain.Repositories
{
    using Volo.Abp.Domain.Entities;

    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);
        /// <summary>
        /// Sits on the general repository contract here, while ABP keeps GetDbSetAsync on its EF
        /// Core repository interface.
        /// </summary>
        Task<DbSet<TEntity>> GetDbSetAsync();
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
    }
}
