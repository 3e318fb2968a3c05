// Stand-in for ABP Framework (Volo.Abp.Identity) on ASP.NET Core Identity and its EF Core stores: users (with Name, Surname,
// IsActive, tenant, roles, extra properties), roles, the user and role managers, repositories and the table mapping.
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity
{
    public static class IdentityUserConsts
    {
        public const int MaxUserNameLength = 256;
        public const int MaxEmailLength = 256;
        public const int MaxPasswordLength = 128;
        public const int MaxPhoneNumberLength = 16;
    }

    /// <summary>
    /// Unlike ABP, whose IdentityUser is its own aggregate root, this stub derives from ASP.NET
    /// Core Identity's IdentityUser&lt;Guid&gt; and keeps no audit fields other than CreationTime,
    /// which nothing shown here sets.
    /// </summary>
    public class IdentityUser : IdentityUser<Guid>, IEntity<Guid>, IMultiTenant, IHasExtraProperties, IHasConcurrencyStamp, IHasCreationTime
    {
        protected IdentityUser() { }

        public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null)
        {
            Id = id;
            UserName = userName;
            NormalizedUserName = userName.ToUpperInvariant();
            Email = email;
            NormalizedEmail = email.ToUpperInvariant();
            TenantId = tenantId;
            SecurityStamp = Guid.NewGuid().ToString();
            IsActive = true;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string Surname { get; set; }
        public virtual bool IsActive { get; protected set; }
        public virtual DateTime CreationTime { get; protected set; }
        public virtual ICollection<IdentityUserRole> Roles { get; protected set; } = new List<IdentityUserRole>();
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

        public virtual void SetIsActive(bool isActive) => IsActive = isActive;

        public virtual void SetPhoneNumber(string phoneNumber, bool confirmed)
        {
            PhoneNumber = phoneNumber;
            PhoneNumberConfirmed = confirmed;
        }
    }

    public class IdentityUserRole : IdentityUserRole<Guid>;

    public class IdentityRole : IdentityRole<Guid>, IEntity<Guid>, IMultiTenant, IHasConcurrencyStamp
    {
        protected IdentityRole() { }

        public IdentityRole(Guid id, string name, Guid? tenantId = null)
        {
            Id = id;
            Name = name;
            NormalizedName = name.ToUpperInvariant();
            TenantId = tenantId;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual bool IsDefault { get; set; }
        public virtual bool IsPublic { get; set; }
    }

    public class IdentityUserManager(
        IUserStore<IdentityUser> store, IOptions<IdentityOptions> optionsAccessor, IPasswordHasher<IdentityUser> passwordHasher,
        IEnumerable<IUserValidator<IdentityUser>> userValidators, IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
        ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, IServiceProvider services, ILogger<IdentityUserManager> logger)
        : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
    {
        public async Task<IdentityUser> GetByIdAsync(Guid id)
            => await FindByIdAsync(id.ToString()) ?? throw new EntityNotFoundException(typeof(IdentityUser), id);

        public new Task<IdentityResult> SetLockoutEnabledAsync(IdentityUser user, bool isEnabled) => base.SetLockoutEnabledAsync(user, isEnabled);
    }

    public class IdentityRoleManager(
        IRoleStore<IdentityRole> store, IEnumerable<IRoleValidator<IdentityRole>> roleValidators, ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors, ILogger<IdentityRoleManager> logger)
        : RoleManager<IdentityRole>(store, roleValidators, keyNormalizer, errors, logger);

    public interface IIdentityUserRepository : IRepository<IdentityUser, Guid>
    {
        Task<List<IdentityUser>> GetListByNormalizedRoleNameAsync(string normalizedRoleName);
    }

    public interface IIdentityRoleRepository : IRepository<IdentityRole, Guid>;

    public class EfCoreIdentityUserRepository : EfCoreRepository<IdentityUser, Guid>, IIdentityUserRepository
    {
        public async Task<List<IdentityUser>> GetListByNormalizedRoleNameAsync(string normalizedRoleName)
        {
            var roleIds = DbContext.Set<IdentityRole>().Where(r => r.NormalizedName == normalizedRoleName).Select(r => r.Id);
            return await (await GetQueryableAsync()).Where(u => u.Roles.Any(r => roleIds.Contains(r.RoleId))).ToListAsync();
        }
    }

    public class EfCoreIdentityRoleRepository : EfCoreRepository<IdentityRole, Guid>, IIdentityRoleRepository;

    public class AbpIdentityApplicationModule : AbpModule
    {
        /// <summary>
        /// ABP wires Identity in its domain module with its own IdentityUserStore and
        /// IdentityRoleStore; here the application module registers ASP.NET Core Identity's EF Core
        /// UserStore and RoleStore, built on whichever DbContext the container resolves.
        /// </summary>
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddIdentityCore<IdentityUser>()
                .AddRoles<IdentityRole>()
                .AddDefaultTokenProviders()
                .AddUserManager<IdentityUserManager>()
                .AddRoleManager<IdentityRoleManager>();
            services.AddTransient<IUserStore<IdentityUser>>(sp =>
                new UserStore<IdentityUser, IdentityRole, DbContext, Guid, IdentityUserClaim<Guid>, IdentityUserRole,
                    IdentityUserLogin<Guid>, IdentityUserToken<Guid>, IdentityRoleClaim<Guid>>(sp.GetRequiredService<DbContext>()));
            services.AddTransient<IRoleStore<IdentityRole>>(sp =>
                new RoleStore<IdentityRole, DbContext, Guid, IdentityUserRole, IdentityRoleClaim<Guid>>(sp.GetRequiredService<DbContext>()));
        }
    }

    public static class IdentityDbContextModelBuilderExtensions
    {
        public static void ConfigureIdentity(this ModelBuilder builder)
        {
            builder.Entity<IdentityUser>(b =>
            {
                b.ToTable("AbpUsers");
                b.Property(u => u.UserName).HasMaxLength(IdentityUserConsts.MaxUserNameLength);
                b.Property(u => u.NormalizedUserName).HasMaxLength(IdentityUserConsts.MaxUserNameLength);
                b.Property(u => u.Email).HasMaxLength(IdentityUserConsts.MaxEmailLength);
                b.Property(u => u.NormalizedEmail).HasMaxLength(IdentityUserConsts.MaxEmailLength);
                b.HasIndex(u => new { u.TenantId, u.NormalizedUserName }).IsUnique();
                b.HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId).IsRequired();
                b.HasMany<IdentityUserClaim<Guid>>().WithOne().HasForeignKey(c => c.UserId).IsRequired();
                b.HasMany<IdentityUserLogin<Guid>>().WithOne().HasForeignKey(l => l.UserId).IsRequired();
                b.HasMany<IdentityUserToken<Guid>>().WithOne().HasForeignKey(t => t.UserId).IsRequired();
            });
            builder.Entity<IdentityRole>(b =>
            {
                b.ToTable("AbpRoles");
                b.HasIndex(r => new { r.TenantId, r.NormalizedName }).IsUnique();
                b.HasMany<IdentityUserRole>().WithOne().HasForeignKey(ur => ur.RoleId).IsRequired();
                b.HasMany<IdentityRoleClaim<Guid>>().WithOne().HasForeignKey(rc => rc.RoleId).IsRequired();
            });
            builder.Entity<IdentityUserRole>(b => b.ToTable("AbpUserRoles").HasKey(r => new { r.UserId, r.RoleId }));
            builder.Entity<IdentityUserClaim<Guid>>(b => b.ToTable("AbpUserClaims").HasKey(c => c.Id));
            builder.Entity<IdentityUserLogin<Guid>>(b => b.ToTable("AbpUserLogins").HasKey(l => new { l.LoginProvider, l.ProviderKey }));
            builder.Entity<IdentityUserToken<Guid>>(b => b.ToTable("AbpUserTokens").HasKey(t => new { t.UserId, t.LoginProvider, t.Name }));
            builder.Entity<IdentityRoleClaim<Guid>>(b => b.ToTable("AbpRoleClaims").HasKey(c => c.Id));
        }
    }
}
