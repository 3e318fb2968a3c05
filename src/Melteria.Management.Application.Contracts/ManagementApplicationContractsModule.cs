/*
 * Application contracts module, loaded after the domain module it depends on.
 */
using Volo.Abp.Modularity;

namespace Melteria.Management;

[DependsOn(typeof(ManagementDomainModule))]
public class ManagementApplicationContractsModule : AbpModule;
