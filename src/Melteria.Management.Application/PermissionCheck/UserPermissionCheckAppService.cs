using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AbpExt.BranchAuthority.Abstractions;
using Melteria.Management;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;

namespace Melteria.Management.PermissionCheck;

/// <summary>
/// Service to service ("internal") endpoint that asks whether a specific user is
/// granted a set of permissions. Caller must satisfy the
/// Management.Internal.CheckUserPermissions policy.
/// </summary>
[Authorize("Management.Internal.CheckUserPermissions")]
public class UserPermissionCheckAppService : ManagementAppService, IUserPermissionCheckAppService
{
    /// <summary>Upper bound on the number of permission names in one request, to keep a single call bounded.</summary>
    public const int MaxNames = 50;

    private readonly IPermissionChecker _permissionChecker;
    private readonly IPermissionDefinitionManager _permissionDefinitionManager;
    private readonly IdentityUserManager _userManager;
    private readonly IBranchAuthorityStore _branchAuthorityStore;

    public UserPermissionCheckAppService(
        IPermissionChecker permissionChecker,
        IPermissionDefinitionManager permissionDefinitionManager,
        IdentityUserManager userManager,
        IBranchAuthorityStore branchAuthorityStore)
    {
        _permissionChecker = permissionChecker;
        _permissionDefinitionManager = permissionDefinitionManager;
        _userManager = userManager;
        _branchAuthorityStore = branchAuthorityStore;
    }

    public async Task<Dictionary<string, bool>> CheckAsync(Guid userId, List<string> names)
    {
        var distinctNames = (names ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        if (distinctNames.Count > MaxNames)
        {
            throw new UserFriendlyException($"At most {MaxNames} permission names can be checked at once.");
        }

        // Every requested name is reported back (defaulting to false) so caller-side lookups
        // never KeyNotFound, even for unresolvable users or undefined names.
        var result = distinctNames.ToDictionary(x => x, _ => false);

        // Unknown or inactive users are simply not granted anything.
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null || !user.IsActive)
        {
            return result;
        }

        var definedNames = new List<string>();
        foreach (var name in distinctNames)
        {
            if (await _permissionDefinitionManager.GetOrNullAsync(name) != null)
            {
                definedNames.Add(name);
            }
        }

        if (definedNames.Count == 0)
        {
            return result;
        }

        // Build a principal for the target user (user id, tenant id, and roles: account roles
        // plus the user's branch authority roles), so IsGrantedAsync evaluates the permissions
        // as it would for that user.
        var claims = new List<Claim>
        {
            new Claim(AbpClaimTypes.UserId, user.Id.ToString()),
        };
        if (user.TenantId.HasValue)
        {
            claims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
        }

        var accountRoles = await _userManager.GetRolesAsync(user);
        var roles = new HashSet<string>(accountRoles, StringComparer.OrdinalIgnoreCase);
        var authority = await _branchAuthorityStore.GetUserAuthorityBranchConfigurationsAsync(user.Id);
        foreach (var branchId in authority.Keys)
        {
            roles.UnionWith(await _branchAuthorityStore.GetUserBranchRolesAsync(user.Id, branchId) ?? Array.Empty<string>());
        }

        claims.AddRange(roles.Select(role => new Claim(AbpClaimTypes.Role, role)));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "PermissionCheck"));
        var grantResults = await _permissionChecker.IsGrantedAsync(principal, definedNames.ToArray());
        foreach (var pair in grantResults.Result)
        {
            result[pair.Key] = pair.Value == PermissionGrantResult.Granted;
        }

        return result;
    }
}
