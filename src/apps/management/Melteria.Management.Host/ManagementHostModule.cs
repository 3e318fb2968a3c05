/*
 * Wires the management host on top of the application, Entity Framework Core and MVC modules, and
 * reads its UI languages from configuration. At startup it creates the database, seeds data and
 * only then builds the request pipeline. The order matters: seeding needs the schema, and the
 * pipeline reads the languages configured here.
 */
using Melteria.Management.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Data;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Melteria.Management;

[DependsOn(
    typeof(ManagementApplicationModule),
    typeof(ManagementEntityFrameworkCoreModule),
    typeof(AbpAspNetCoreMvcModule))]
public class ManagementHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        // A missing "Localization:Languages" section yields an empty list, so no languages are
        // added.
        Configure<AbpLocalizationOptions>(options =>
            options.Languages.AddRange(configuration.GetSection("Localization:Languages").Get<List<LanguageInfo>>() ?? []));
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        using (var scope = context.ServiceProvider.CreateScope())
        using (scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
        {
            // Creates the database and its tables only when the database does not exist; an
            // existing database is left as it is and is not migrated.
            await scope.ServiceProvider.GetRequiredService<ManagementDbContext>().Database.EnsureCreatedAsync();
        }
        await context.ServiceProvider.GetRequiredService<IDataSeeder>().SeedAsync();
        context.GetApplicationBuilder().UseAbpStandIn();
    }
}
