/*
 * Registers ManagementDbContext with PostgreSQL through Npgsql, after the domain module, using the
 * "Default" connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Melteria.Management.EntityFrameworkCore;

[DependsOn(typeof(ManagementDomainModule))]
public class ManagementEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // The product's DateTime values are local (DateTime.Now), as timestamps without time zone.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        var configuration = context.Services.GetConfiguration();
        // The timestamp switch is set just before this, in ConfigureServices, ahead of any
        // connection being opened.
        context.Services.AddAbpDbContext<ManagementDbContext>(options => options.UseNpgsql(configuration.GetConnectionString("Default")));
    }
}
