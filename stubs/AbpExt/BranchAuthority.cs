// Stand-in for AbpExt.BranchAuthority and AbpExt.BranchAuthorityManagement: authority branches, each user's branch
// configurations with their roles, their tables, and the store that reads them.
using AbpExt.BranchAuthority.Abstractions;
using AbpExt.BranchAuthorityManagement.BranchAuthority;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace AbpExt.BranchAuthority.Abstractions
{
    public class AbpExtBranchAuthorityOptions
    {
        public bool IsEnabled { get; set; }
        public string[] ExcludedRoles { get; set; } = [];
    }

    public interface IBranchAuthorityStore
    {
        /// <summary>The user's configurations, by authority branch id.</summary>
        Task<Dictionary<Guid, UserAuthorityBranchConfiguration>> GetUserAuthorityBranchConfigurationsAsync(Guid userId);

        Task<string[]> GetUserBranchRolesAsync(Guid userId, Guid branchId);
    }
}

namespace AbpExt.BranchAuthorityManagement.BranchAuthority
{
    public class AuthorityBranch : AggregateRoot<Guid>, IMultiTenant
    {
        protected AuthorityBranch() { }

        public AuthorityBranch(Guid id, string name, bool isActive = true, Guid? tenantId = null) : base(id)
        {
            Name = name;
            IsActive = isActive;
            TenantId = tenantId;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; set; }
        public virtual bool IsActive { get; set; }
    }

    public class UserBranchAuthorities : AggregateRoot<Guid>, IMultiTenant
    {
        protected UserBranchAuthorities() { }

        public UserBranchAuthorities(Guid id, Guid userId, Guid? tenantId = null) : base(id)
        {
            UserId = userId;
            TenantId = tenantId;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual List<UserAuthorityBranchConfiguration> UserAuthorityBranchConfigurations { get; protected set; } = new();
    }

    public class UserAuthorityBranchConfiguration : Entity<Guid>
    {
        protected UserAuthorityBranchConfiguration() { }

        public UserAuthorityBranchConfiguration(Guid id, Guid userBranchAuthoritiesId, Guid authorityBranchId, List<string> roles) : base(id)
        {
            UserBranchAuthoritiesId = userBranchAuthoritiesId;
            AuthorityBranchId = authorityBranchId;
            Roles = roles ?? new List<string>();
        }

        public virtual Guid UserBranchAuthoritiesId { get; protected set; }
        public virtual Guid AuthorityBranchId { get; protected set; }
        public virtual List<string> Roles { get; set; } = new();
    }
}

namespace AbpExt.BranchAuthorityManagement
{
    /// <summary>Reads the user's branch configurations of the current tenant; nothing when branch authority is not enabled.</summary>
    public class BranchAuthorityStore(
        IRepository<UserBranchAuthorities, Guid> repository, IUnitOfWorkManager unitOfWorkManager,
        IOptions<AbpExtBranchAuthorityOptions> options) : IBranchAuthorityStore, ITransientDependency
    {
        public async Task<Dictionary<Guid, UserAuthorityBranchConfiguration>> GetUserAuthorityBranchConfigurationsAsync(Guid userId)
        {
            var result = new Dictionary<Guid, UserAuthorityBranchConfiguration>();
            foreach (var configuration in await GetConfigurationsAsync(userId, null))
            {
                result.TryAdd(configuration.AuthorityBranchId, configuration);
            }
            return result;
        }

        public async Task<string[]> GetUserBranchRolesAsync(Guid userId, Guid branchId)
            => (await GetConfigurationsAsync(userId, branchId)).SelectMany(c => c.Roles ?? []).Distinct().ToArray();

        private async Task<List<UserAuthorityBranchConfiguration>> GetConfigurationsAsync(Guid userId, Guid? branchId)
        {
            if (!options.Value.IsEnabled)
            {
                return [];
            }
            using var uow = unitOfWorkManager.Begin();
            return await (await repository.GetQueryableAsync())
                .Where(u => u.UserId == userId)
                .SelectMany(u => u.UserAuthorityBranchConfigurations)
                .Where(c => branchId == null || c.AuthorityBranchId == branchId)
                .ToListAsync();
        }
    }

    public class BranchAuthorityManagementApplicationModule : AbpModule;

    public static class BranchAuthorityDbContextModelCreatingExtensions
    {
        public static void ConfigureBranchAuthority(this ModelBuilder builder)
        {
            builder.Entity<AuthorityBranch>(b =>
            {
                b.ToTable("AbpExtAuthorityBranches");
                b.Property(a => a.Name).IsRequired().HasMaxLength(256);
            });
            builder.Entity<UserBranchAuthorities>(b =>
            {
                b.ToTable("AbpExtUserBranchAuthorities");
                b.HasIndex(u => u.UserId);
                b.HasMany(u => u.UserAuthorityBranchConfigurations).WithOne()
                    .HasForeignKey(c => c.UserBranchAuthoritiesId).IsRequired().OnDelete(DeleteBehavior.Cascade);
            });
            builder.Entity<UserAuthorityBranchConfiguration>(b =>
            {
                b.ToTable("AbpExtUserAuthorityBranchConfigurations");
                // Ids come from the constructor: a configuration added to a loaded user's list is new, not an update.
                b.Property(c => c.Id).ValueGeneratedNever();
                b.HasIndex(c => c.AuthorityBranchId);
            });
        }
    }
}
