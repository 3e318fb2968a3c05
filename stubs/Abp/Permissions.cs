// Stand-in for ABP Framework (Volo.Abp.Authorization, Volo.Abp.PermissionManagement): permission grants per tenant to a role
// ("R", role name), a user ("U", user id) or, on the host side, a service client ("C", client id), the permission checker
// for a principal, the authorization service, the permission manager and the permission-management application service.
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Security.Claims;
using Volo.Abp.SimpleStateChecking;
using Volo.Abp.Uow;

namespace Volo.Abp.Authorization.Permissions
{
    public enum PermissionGrantResult
    {
        Undefined,
        Granted,
        Prohibited
    }

    public class MultiplePermissionGrantResult
    {
        public Dictionary<string, PermissionGrantResult> Result { get; } = new();
    }

    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(ClaimsPrincipal claimsPrincipal, string name);
        Task<MultiplePermissionGrantResult> IsGrantedAsync(ClaimsPrincipal claimsPrincipal, string[] names);
    }

    /// <summary>A defined permission is granted to a principal when it is granted to its user or one of its roles, in the
    /// principal's tenant (else the current one), or to its client on the host side.</summary>
    public class PermissionChecker(
        IPermissionDefinitionManager definitionManager, IRepository<PermissionGrant, Guid> grantRepository,
        ICurrentTenant currentTenant, IUnitOfWorkManager unitOfWorkManager) : IPermissionChecker, ITransientDependency
    {
        public async Task<bool> IsGrantedAsync(ClaimsPrincipal claimsPrincipal, string name)
            => (await IsGrantedAsync(claimsPrincipal, [name])).Result[name] == PermissionGrantResult.Granted;

        /// <summary>
        /// Only Granted or Undefined is ever produced: ABP's value providers can also report
        /// Prohibited, which overrides a grant from another provider. Grants are read from the
        /// database on every call without ABP's permission cache, and definitions are not filtered
        /// by enabled state or multi-tenancy side.
        /// </summary>
        public async Task<MultiplePermissionGrantResult> IsGrantedAsync(ClaimsPrincipal claimsPrincipal, string[] names)
        {
            var result = new MultiplePermissionGrantResult();
            var keys = new List<(string ProviderName, string ProviderKey)>();
            if (claimsPrincipal.FindUserId() is { } userId)
            {
                keys.Add((PermissionGrant.UserProvider, userId.ToString()));
            }
            keys.AddRange(claimsPrincipal?.FindAll(AbpClaimTypes.Role).Select(c => (PermissionGrant.RoleProvider, c.Value)) ?? []);
            var roleNames = keys.Where(k => k.ProviderName == PermissionGrant.RoleProvider).Select(k => k.ProviderKey).ToList();
            var userKey = keys.FirstOrDefault(k => k.ProviderName == PermissionGrant.UserProvider).ProviderKey;
            var clientId = claimsPrincipal?.FindFirst(AbpClaimTypes.ClientId)?.Value;

            using (currentTenant.Change(claimsPrincipal.FindTenantId() ?? currentTenant.Id))
            using (unitOfWorkManager.Begin())
            {
                var granted = await (await grantRepository.GetQueryableAsync())
                    .Where(g => names.Contains(g.Name) &&
                                ((g.ProviderName == PermissionGrant.UserProvider && g.ProviderKey == userKey) ||
                                 (g.ProviderName == PermissionGrant.RoleProvider && roleNames.Contains(g.ProviderKey))))
                    .Select(g => g.Name)
                    .ToListAsync();
                if (clientId != null)
                {
                    using var host = currentTenant.Change(null);
                    granted.AddRange(await (await grantRepository.GetQueryableAsync())
                        .Where(g => names.Contains(g.Name) && g.ProviderName == PermissionGrant.ClientProvider && g.ProviderKey == clientId)
                        .Select(g => g.Name)
                        .ToListAsync());
                }
                foreach (var name in names)
                {
                    result.Result[name] = await definitionManager.GetOrNullAsync(name) != null && granted.Contains(name)
                        ? PermissionGrantResult.Granted
                        : PermissionGrantResult.Undefined;
                }
            }
            return result;
        }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationService(IPermissionChecker permissionChecker, ICurrentPrincipalAccessor principalAccessor)
        : IAbpAuthorizationService, ITransientDependency
    {
        /// <summary>
        /// The name is always treated as a permission name; ABP's service is an ASP.NET Core
        /// authorization service whose names are policy names.
        /// </summary>
        public Task<bool> IsGrantedAsync(string name) => permissionChecker.IsGrantedAsync(principalAccessor.Principal, name);

        public async Task CheckAsync(string name)
        {
            if (principalAccessor.Principal?.Identity?.IsAuthenticated != true || !await IsGrantedAsync(name))
            {
                throw new AbpAuthorizationException();
            }
        }
    }
}

namespace Volo.Abp.SimpleStateChecking
{
    /// <summary>Decides whether a definition is enabled; no state checkers are defined here, so every one is.</summary>
    public interface ISimpleStateCheckerManager<TState>
    {
        Task<bool> IsEnabledAsync(TState state);
    }

    public class SimpleStateCheckerManager<TState> : ISimpleStateCheckerManager<TState>
    {
        public Task<bool> IsEnabledAsync(TState state) => Task.FromResult(true);
    }
}

namespace Volo.Abp.PermissionManagement
{
    public class PermissionGrant : Entity<Guid>, IMultiTenant
    {
        public const string RoleProvider = "R", UserProvider = "U", ClientProvider = "C";

        protected PermissionGrant() { }

        public PermissionGrant(Guid id, string name, string providerName, string providerKey, Guid? tenantId = null) : base(id)
        {
            Name = name;
            ProviderName = providerName;
            ProviderKey = providerKey;
            TenantId = tenantId;
        }

        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string ProviderName { get; protected set; }
        public virtual string ProviderKey { get; protected set; }
    }

    public class PermissionManagementOptions;

    public interface IPermissionManager
    {
        Task<bool> IsGrantedAsync(string name, string providerName, string providerKey);
        Task SetAsync(string name, string providerName, string providerKey, bool isGranted);
    }

    public class PermissionManager(IRepository<PermissionGrant, Guid> grantRepository) : IPermissionManager, ITransientDependency
    {
        public Task<bool> IsGrantedAsync(string name, string providerName, string providerKey)
            => grantRepository.AnyAsync(g => g.Name == name && g.ProviderName == providerName && g.ProviderKey == providerKey);

        /// <summary>
        /// Nothing checks that the permission is defined or that the provider name is known, both
        /// of which ABP's manager verifies before writing, throwing otherwise.
        /// </summary>
        public async Task SetAsync(string name, string providerName, string providerKey, bool isGranted)
        {
            var grants = await grantRepository.GetListAsync(g => g.Name == name && g.ProviderName == providerName && g.ProviderKey == providerKey);
            if (isGranted && grants.Count == 0)
            {
                await grantRepository.InsertAsync(new PermissionGrant(Guid.NewGuid(), name, providerName, providerKey), autoSave: true);
            }
            foreach (var grant in isGranted ? [] : grants)
            {
                await grantRepository.DeleteAsync(grant, autoSave: true);
            }
        }
    }

    public class GetPermissionListResultDto
    {
        public string EntityDisplayName { get; set; }
        public List<PermissionGroupDto> Groups { get; set; }
    }

    public class PermissionGroupDto
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<PermissionGrantInfoDto> Permissions { get; set; }
    }

    public class PermissionGrantInfoDto
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ParentName { get; set; }
        public bool IsGranted { get; set; }
    }

    public interface IPermissionAppService : IApplicationService
    {
        Task<GetPermissionListResultDto> GetAsync(string providerName, string providerKey);
    }

    /// <summary>The permission tree with what is granted to a role ("R", role name) or a user ("U", user id).</summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class PermissionAppService(
        IPermissionManager permissionManager, IPermissionDefinitionManager permissionDefinitionManager,
        IOptions<PermissionManagementOptions> options, ISimpleStateCheckerManager<PermissionDefinition> simpleStateCheckerManager)
        : ApplicationService, IPermissionAppService
    {
        /// <summary>
        /// The options are never read: ABP first checks the caller against the policy that
        /// ProviderPolicies names for the provider, and fails for a provider without one, while
        /// here any authenticated caller can list the grants of any role or user.
        /// </summary>
        public virtual async Task<GetPermissionListResultDto> GetAsync(string providerName, string providerKey)
        {
            var result = new GetPermissionListResultDto { EntityDisplayName = providerKey, Groups = new() };
            foreach (var group in await permissionDefinitionManager.GetGroupsAsync())
            {
                var groupDto = new PermissionGroupDto
                {
                    Name = group.Name,
                    DisplayName = group.DisplayName.Localize(StringLocalizerFactory),
                    Permissions = new()
                };
                foreach (var permission in group.GetPermissionsWithChildren())
                {
                    if (await simpleStateCheckerManager.IsEnabledAsync(permission))
                    {
                        groupDto.Permissions.Add(new PermissionGrantInfoDto
                        {
                            Name = permission.Name,
                            DisplayName = permission.DisplayName.Localize(StringLocalizerFactory),
                            ParentName = permission.Parent?.Name,
                            IsGranted = await permissionManager.IsGrantedAsync(permission.Name, providerName, providerKey)
                        });
                    }
                }
                result.Groups.Add(groupDto);
            }
            return result;
        }
    }

    public class AbpPermissionManagementApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
            => context.Services.AddSingleton(typeof(ISimpleStateCheckerManager<>), typeof(SimpleStateCheckerManager<>));
    }

    public static class PermissionManagementDbContextModelBuilderExtensions
    {
        public static void ConfigurePermissionManagement(this ModelBuilder builder)
            => builder.Entity<PermissionGrant>(b =>
            {
                b.ToTable("AbpPermissionGrants");
                b.Property(g => g.Name).IsRequired().HasMaxLength(128);
                b.HasIndex(g => new { g.TenantId, g.Name, g.ProviderName, g.ProviderKey }).IsUnique();
            });
    }
}
