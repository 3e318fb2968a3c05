// Stand-in for ABP Framework (Volo.Abp.Identity.Application, Volo.Abp.Data seeding): the user and role application services
// that the product calls, and the seed of an "admin" role granted every defined permission with an "admin" user in it.
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Uow;

namespace Volo.Abp.Identity
{
    public class IdentityUserDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public bool LockoutEnabled { get; set; }
    }

    public class IdentityUserUpdateDto
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public bool LockoutEnabled { get; set; }
        public string[] RoleNames { get; set; }
    }

    public class IdentityUserCreateDto : IdentityUserUpdateDto
    {
        public string Password { get; set; }
    }

    public class IdentityRoleDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public bool IsPublic { get; set; }
    }

    public class IdentityRoleCreateDto
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public bool IsPublic { get; set; }
    }

    public class GetIdentityRolesInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
    }

    public interface IIdentityUserAppService : IApplicationService
    {
        Task<IdentityUserDto> GetAsync(Guid id);
        Task<IdentityUserDto> FindByUsernameAsync(string userName);
        Task<IdentityUserDto> FindByEmailAsync(string email);
        Task<IdentityUserDto> CreateAsync(IdentityUserCreateDto input);
        Task<IdentityUserDto> UpdateAsync(Guid id, IdentityUserUpdateDto input);
        Task DeleteAsync(Guid id);
    }

    public interface IIdentityRoleAppService : IApplicationService
    {
        Task<PagedResultDto<IdentityRoleDto>> GetListAsync(GetIdentityRolesInput input);
        Task<IdentityRoleDto> CreateAsync(IdentityRoleCreateDto input);
    }

    /// <summary>
    /// Unlike ABP, whose Identity application services carry Authorize attributes for the Identity
    /// permissions, nothing here checks a permission before reading or changing users or roles.
    /// </summary>
    public class IdentityUserAppService(IdentityUserManager userManager) : ApplicationService, IIdentityUserAppService
    {
        public async Task<IdentityUserDto> GetAsync(Guid id) => ToDto(await userManager.GetByIdAsync(id));

        public async Task<IdentityUserDto> FindByUsernameAsync(string userName) => ToDto(await userManager.FindByNameAsync(userName));

        public async Task<IdentityUserDto> FindByEmailAsync(string email) => ToDto(await userManager.FindByEmailAsync(email));

        public async Task<IdentityUserDto> CreateAsync(IdentityUserCreateDto input)
        {
            var user = new IdentityUser(GuidGenerator.Create(), input.UserName, input.Email, CurrentTenant.Id);
            (await userManager.CreateAsync(Apply(user, input), input.Password)).CheckErrors();
            (await userManager.SetLockoutEnabledAsync(user, input.LockoutEnabled)).CheckErrors();
            (await userManager.AddToRolesAsync(user, input.RoleNames ?? [])).CheckErrors();
            return ToDto(user);
        }

        public async Task<IdentityUserDto> UpdateAsync(Guid id, IdentityUserUpdateDto input)
        {
            var user = await userManager.GetByIdAsync(id);
            (await userManager.SetUserNameAsync(user, input.UserName)).CheckErrors();
            (await userManager.SetEmailAsync(user, input.Email)).CheckErrors();
            (await userManager.UpdateAsync(Apply(user, input))).CheckErrors();
            if (input.RoleNames != null)
            {
                var current = await userManager.GetRolesAsync(user);
                (await userManager.RemoveFromRolesAsync(user, current.Except(input.RoleNames))).CheckErrors();
                (await userManager.AddToRolesAsync(user, input.RoleNames.Except(current))).CheckErrors();
            }
            return ToDto(user);
        }

        /// <summary>
        /// ABP refuses to let the current user delete their own account; this stub does no such
        /// check and returns without error when the id is unknown.
        /// </summary>
        public async Task DeleteAsync(Guid id)
        {
            var user = await userManager.FindByIdAsync(id.ToString());
            if (user != null)
            {
                (await userManager.DeleteAsync(user)).CheckErrors();
            }
        }

        private static IdentityUser Apply(IdentityUser user, IdentityUserUpdateDto input)
        {
            user.Name = input.Name;
            user.Surname = input.Surname;
            user.SetPhoneNumber(input.PhoneNumber, user.PhoneNumber == input.PhoneNumber && user.PhoneNumberConfirmed);
            user.SetIsActive(input.IsActive);
            user.LockoutEnabled = input.LockoutEnabled;
            return user;
        }

        private static IdentityUserDto ToDto(IdentityUser user) => user == null ? null : new IdentityUserDto
        {
            Id = user.Id, TenantId = user.TenantId, UserName = user.UserName, Name = user.Name, Surname = user.Surname,
            Email = user.Email, PhoneNumber = user.PhoneNumber, IsActive = user.IsActive, LockoutEnabled = user.LockoutEnabled
        };
    }

    public class IdentityRoleAppService(IdentityRoleManager roleManager, IIdentityRoleRepository roleRepository)
        : ApplicationService, IIdentityRoleAppService
    {
        public async Task<PagedResultDto<IdentityRoleDto>> GetListAsync(GetIdentityRolesInput input)
        {
            var query = (await roleRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), r => r.Name.Contains(input.Filter));
            var roles = await AsyncExecuter.ToListAsync(query.OrderBy(r => r.Name).PageBy(input.SkipCount, input.MaxResultCount));
            return new PagedResultDto<IdentityRoleDto>(await AsyncExecuter.CountAsync(query), roles.Select(ToDto).ToList());
        }

        public async Task<IdentityRoleDto> CreateAsync(IdentityRoleCreateDto input)
        {
            var role = new IdentityRole(GuidGenerator.Create(), input.Name, CurrentTenant.Id) { IsDefault = input.IsDefault, IsPublic = input.IsPublic };
            (await roleManager.CreateAsync(role)).CheckErrors();
            return ToDto(role);
        }

        private static IdentityRoleDto ToDto(IdentityRole role)
            => new() { Id = role.Id, Name = role.Name, IsDefault = role.IsDefault, IsPublic = role.IsPublic };
    }

    public static class IdentityResultExtensions
    {
        /// <summary>
        /// ABP throws its AbpIdentityResultException with localized error texts; this stub throws a
        /// UserFriendlyException whose message is the error descriptions joined by spaces.
        /// </summary>
        public static void CheckErrors(this IdentityResult result)
        {
            if (!result.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", result.Errors.Select(e => e.Description)));
            }
        }
    }

    /// <summary>Host side, as ABP's seeders do: role "admin" granted every defined permission, user "admin" (password from
    /// configuration "Seed:AdminPassword", else "1q2w3E*") in it.</summary>
    public class IdentityDataSeedContributor(
        IdentityUserManager userManager, IdentityRoleManager roleManager, IPermissionDefinitionManager definitionManager,
        IPermissionManager permissionManager, IConfiguration configuration) : IDataSeedContributor, ITransientDependency
    {
        public async Task SeedAsync()
        {
            if (await roleManager.FindByNameAsync("admin") == null)
            {
                (await roleManager.CreateAsync(new IdentityRole(Guid.NewGuid(), "admin") { IsPublic = true })).CheckErrors();
            }
            foreach (var permission in await definitionManager.GetPermissionsAsync())
            {
                await permissionManager.SetAsync(permission.Name, PermissionGrant.RoleProvider, "admin", true);
            }
            if (await userManager.FindByNameAsync("admin") == null)
            {
                var admin = new IdentityUser(Guid.NewGuid(), "admin", "admin@abp.io") { Name = "admin" };
                (await userManager.CreateAsync(admin, configuration["Seed:AdminPassword"] ?? "1q2w3E*")).CheckErrors();
                (await userManager.AddToRoleAsync(admin, "admin")).CheckErrors();
            }
        }
    }
}

namespace Volo.Abp.Identity.Integration
{
    public interface IIdentityUserIntegrationService : IApplicationService;

    /// <summary>
    /// Empty here, while ABP's integration service offers user lookup and search methods to other
    /// modules.
    /// </summary>
    public class IdentityUserIntegrationService : ApplicationService, IIdentityUserIntegrationService;
}

namespace Volo.Abp.Data
{
    public interface IDataSeedContributor
    {
        Task SeedAsync();
    }

    public interface IDataSeeder
    {
        Task SeedAsync();
    }

    /// <summary>Runs every seed contributor on the host side, each in its own scope and unit of work.</summary>
    public class DataSeeder(Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory, ICurrentTenant currentTenant)
        : IDataSeeder, ITransientDependency
    {
        /// <summary>
        /// ABP's SeedAsync takes a DataSeedContext with a tenant id and properties; this one takes
        /// none, seeds only the host and runs all contributors in one transactional unit of work,
        /// so a throw from any contributor skips CompleteAsync for all of them.
        /// </summary>
        public async Task SeedAsync()
        {
            using var host = currentTenant.Change(null);
            using var scope = scopeFactory.CreateScope();
            var unitOfWorkManager = (IUnitOfWorkManager)scope.ServiceProvider.GetService(typeof(IUnitOfWorkManager))!;
            using var uow = unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
            foreach (var contributor in (IEnumerable<IDataSeedContributor>)scope.ServiceProvider.GetService(typeof(IEnumerable<IDataSeedContributor>))!)
            {
                await contributor.SeedAsync();
            }
            await uow.CompleteAsync();
        }
    }
}
