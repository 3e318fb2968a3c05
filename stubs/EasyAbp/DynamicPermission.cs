// Stand-in for EasyAbp.Abp.DynamicPermission: the "DynamicPermission" permission group, whose names ("<tenantId>_<Name>"
// for one tenant, or plain for all) are read from configuration "DynamicPermission:Permissions".
using Microsoft.Extensions.Configuration;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Modularity;

namespace EasyAbp.Abp.DynamicPermission
{
    public class AbpDynamicPermissionApplicationModule : AbpModule;

    public class DynamicPermissionDefinitionProvider(IConfiguration configuration) : PermissionDefinitionProvider
    {
        public override void Define(IPermissionDefinitionContext context)
        {
            var names = configuration.GetSection("DynamicPermission:Permissions").Get<string[]>() ?? [];
            if (names.Length > 0)
            {
                var group = context.AddGroup("DynamicPermission");
                foreach (var name in names)
                {
                    group.AddPermission(name);
                }
            }
        }
    }
}
