/*
 * Registers the Management localization resource with "en" as its default culture and texts loaded
 * from the virtual JSON folder /Localization/Management. It also makes this resource the default
 * one for localization.
 */
using Melteria.Management.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Melteria.Management;

public class ManagementDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<ManagementResource>("en")
                .AddVirtualJson("/Localization/Management");

            options.DefaultResourceType = typeof(ManagementResource);
        });
    }
}
