// Stand-in for ABP Framework (Volo.Abp.MultiTenancy, Volo.Abp.TenantManagement): the ambient current tenant, the tenants
// table with its repository, and the tenant store that resolves a tenant by id or name.
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
        string Name { get; }
        bool IsAvailable { get; }
        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<TenantConfiguration> Ambient = new();

        public Guid? Id => Ambient.Value?.Id;
        public string Name => Ambient.Value?.Name;
        public bool IsAvailable => Id.HasValue;

        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = Ambient.Value;
            Ambient.Value = id.HasValue ? new TenantConfiguration(id.Value, name) : null;
            return new DisposeAction(() => Ambient.Value = previous);
        }
    }

    public class TenantConfiguration(Guid id, string name)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration> FindAsync(string name);
        Task<TenantConfiguration> FindAsync(Guid id);
    }

    public class TenantStore(ITenantRepository tenantRepository, IUnitOfWorkManager unitOfWorkManager) : ITenantStore, ITransientDependency
    {
        public Task<TenantConfiguration> FindAsync(string name)
            => FindAsync(t => t.Name.ToUpper() == name.ToUpper());

        public Task<TenantConfiguration> FindAsync(Guid id) => FindAsync(t => t.Id == id);

        /// <summary>
        /// Each lookup queries the repository inside a new unit of work; ABP's tenant store caches
        /// the found configuration, which also carries connection strings that this stub leaves
        /// out.
        /// </summary>
        private async Task<TenantConfiguration> FindAsync(System.Linq.Expressions.Expression<Func<Tenant, bool>> predicate)
        {
            using var uow = unitOfWorkManager.Begin();
            var tenant = await (await tenantRepository.GetQueryableAsync()).FirstOrDefaultAsync(predicate);
            return tenant == null ? null : new TenantConfiguration(tenant.Id, tenant.Name);
        }
    }
}

namespace Volo.Abp
{
    public class DisposeAction(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

namespace Volo.Abp.TenantManagement
{
    public class Tenant : AggregateRoot<Guid>
    {
        protected Tenant() { }

        public Tenant(Guid id, string name) : base(id) => Name = name;

        public virtual string Name { get; protected set; }
    }

    public interface ITenantRepository : IRepository<Tenant, Guid>;

    public class EfCoreTenantRepository : EfCoreRepository<Tenant, Guid>, ITenantRepository;

    public class AbpTenantManagementApplicationModule : AbpModule;

    public static class TenantManagementDbContextModelCreatingExtensions
    {
        public static void ConfigureTenantManagement(this ModelBuilder builder)
            => builder.Entity<Tenant>(b =>
            {
                b.ToTable("AbpTenants");
                b.Property(t => t.Name).IsRequired().HasMaxLength(64);
                b.HasIndex(t => t.Name).IsUnique();
            });
    }
}
