using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.PermissionManagement;

namespace Melteria.Management.Permissions;

/// <summary>
/// Narrows the permission-management tree to the permissions that are meaningful
/// for the current tenant: the "DynamicPermission" group is reduced to the entries whose
/// name carries no tenant id prefix or carries the current tenant's id as a
/// "&lt;tenantid&gt;_" prefix.
/// </summary>
[Dependency(ReplaceServices = true)]
[ExposeServices(typeof(IPermissionAppService), typeof(PermissionAppService))]
public class TenantFilteredPermissionAppService : PermissionAppService
{
    private const string DynamicPermissionGroupName = "DynamicPermission";

    public TenantFilteredPermissionAppService(
        IPermissionManager permissionManager,
        IPermissionDefinitionManager permissionDefinitionManager,
        Microsoft.Extensions.Options.IOptions<PermissionManagementOptions> options,
        Volo.Abp.SimpleStateChecking.ISimpleStateCheckerManager<Volo.Abp.Authorization.Permissions.PermissionDefinition> simpleStateCheckerManager)
        : base(permissionManager, permissionDefinitionManager, options, simpleStateCheckerManager)
    {
    }

    public override async Task<GetPermissionListResultDto> GetAsync(string providerName, string providerKey)
    {
        var result = await base.GetAsync(providerName, providerKey);
        var currentTenantId = CurrentTenant.Id ?? Guid.Empty;

        foreach (var group in result.Groups.Where(g => g.Name == DynamicPermissionGroupName))
        {
            group.Permissions = group.Permissions
                .Where(p => BelongsToCurrentTenant(p.Name, currentTenantId))
                .ToList();
        }

        // Drop the group entirely when the tenant has none of its dynamic permissions left,
        // rather than rendering an empty heading.
        result.Groups.RemoveAll(g => g.Name == DynamicPermissionGroupName && g.Permissions.Count == 0);

        return result;
    }

    /// <summary>
    /// A permission name either carries no tenant prefix, or carries the creating tenant's id as
    /// an "&lt;tenantid&gt;_" prefix. Names without a tenant id prefix are rendered for every tenant.
    /// </summary>
    private static bool BelongsToCurrentTenant(string permissionName, Guid currentTenantId)
    {
        if (string.IsNullOrEmpty(permissionName))
        {
            return true;
        }

        var prefix = permissionName.Split('_', 2)[0];
        if (!Guid.TryParse(prefix, out var permissionTenantId))
        {
            // Not a tenant-scoped dynamic permission name at all (e.g. a generic Identity
            // permission defined with no tenant prefix) - belongs to every tenant.
            return true;
        }

        return permissionTenantId == currentTenantId;
    }
}
