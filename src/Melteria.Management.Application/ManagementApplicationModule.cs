/*
 * Declares the management application layer's module dependencies and configures its services at
 * startup. ConfigureServices turns on AutoMapper profile scanning and binds the URL shortener
 * settings. It adds a database-backed localization contributor, forces MailKit to use SSL on
 * connect, and enables dynamic claims including BranchId. It also switches on branch authority
 * with three excluded roles and registers three named SMS provider configurations read from the
 * SmsProviders section. When the application initializes, a background worker that monitors the
 * WhatsApp connection is started.
 */
using System.Threading.Tasks;
using AbpExt.BranchAuthority.Abstractions;
using AbpExt.BranchAuthorityManagement;
using AbpExt.FileManagement;
using AbpExt.WhatsApp;
using EasyAbp.Abp.DynamicPermission;
using Melteria.Management.EpushSmsProvider;
using Melteria.Management.LocalizationText;
using Melteria.Management.Notifications;
using Melteria.Management.Sms;
using Melteria.Management.Sms.ExternalSmsProvider;
using Melteria.Management.UrlShorten;
using Melteria.Management.VictoryLinkSmsProvider;
using Melteria.Shared;
using Melteria.UserManagement;
using Melteria.Masterdata;
using Dignite.Abp.NotificationCenter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MailKit.Security;
using Volo.Abp;
using Volo.Abp.Account;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Identity;
using Volo.Abp.Json.Newtonsoft;
using Volo.Abp.MailKit;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement;
using Volo.Abp.SettingManagement;
using Volo.Abp.Localization;
using Volo.Abp.Security.Claims;
using Volo.Abp.TenantManagement;

namespace Melteria.Management;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(ManagementDomainModule),
    typeof(UserManagementApplicationModule),
    typeof(MasterdataApplicationModule),
    typeof(AbpJsonNewtonsoftModule), typeof(AbpAccountApplicationModule),
    typeof(ManagementApplicationContractsModule),
    typeof(AbpIdentityApplicationModule),
    typeof(AbpPermissionManagementApplicationModule),
    typeof(AbpTenantManagementApplicationModule),
    typeof(AbpFeatureManagementApplicationModule),
    typeof(AbpSettingManagementApplicationModule),
    typeof(DigniteAbpNotificationCenterApplicationModule),
    typeof(AbpMailKitModule)
    )]
[DependsOn(typeof(BranchAuthorityManagementApplicationModule))]
[DependsOn(typeof(WhatsAppApplicationModule))]
[DependsOn(typeof(FileManagementApplicationModule))]
[DependsOn(typeof(AbpDynamicPermissionApplicationModule))]
public class ManagementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        
        Configure<AbpAutoMapperOptions>(options =>
        {
            // Scans this assembly for AutoMapper profiles, which picks up
            // ManagementApplicationAutoMapperProfile.
            options.AddMaps<ManagementApplicationModule>();
        });
        
        // If Token or BaseUrl is missing from this section, the Yourls shortener returns URLs
        // unchanged.
        Configure<UrlShortenConfiguration>(configuration.GetSection("UrlShortenConfiguration"));
        Configure<AbpLocalizationOptions>(options =>
        {
            // Global contributors are consulted for every localization resource, not only
            // ManagementResource.
            options.GlobalContributors.Add<DbLocalizationResourceContributor>();
        });
        
         Configure<AbpMailKitOptions>(options =>
        {
            // SslOnConnect starts TLS as soon as the connection opens rather than upgrading
            // through STARTTLS, so the configured SMTP port must expect implicit TLS.
            options.SecureSocketOption = SecureSocketOptions.SslOnConnect;
        });
         
         context.Services.Configure<AbpClaimsPrincipalFactoryOptions>(options =>
             {
                 options.IsDynamicClaimsEnabled = true;
                 // AddIfNotContains avoids a duplicate entry if another module has already
                 // registered BranchId as a dynamic claim.
                 options.DynamicClaims.AddIfNotContains<string>("BranchId");
             }
         );
         
         Configure<AbpExtBranchAuthorityOptions>(options =>
             {
                 options.IsEnabled = true;
                 // Users holding any of these role names are excluded from branch authority
                 // checks.
                 options.ExcludedRoles = new string[] { "Patient", "ReferringPhysician", "Insurer" };
             }
         );

        Configure<AbpSmsOptions>(options =>
        {
            // Each provider is keyed by a string name; any missing credential, sender or URL
            // setting becomes an empty string rather than null.
            options.Providers.Configure<VictoryLinkConfiguration>("victorylink", vl =>
            {
                vl.UserId = configuration["SmsProviders:VictoryLink:UserId"] ?? string.Empty;
                vl.Password = configuration["SmsProviders:VictoryLink:Password"] ?? string.Empty;
                vl.Sender = configuration["SmsProviders:VictoryLink:Sender"] ?? string.Empty;
                vl.Url = configuration["SmsProviders:VictoryLink:Url"] ?? string.Empty;
                // TestingMode defaults to true when absent; bool.Parse accepts only true or false
                // in any letter case, so a value such as "yes" throws during startup.
                vl.TestingMode = bool.Parse(configuration["SmsProviders:VictoryLink:TestingMode"] ?? "true");
                vl.TestNumber = configuration["SmsProviders:VictoryLink:TestNumber"] ?? string.Empty;
            });

            options.Providers.Configure<EpushConfiguration>("epush", ep =>
            {
                ep.UserId = configuration["SmsProviders:Epush:UserId"] ?? string.Empty;
                ep.Password = configuration["SmsProviders:Epush:Password"] ?? string.Empty;
                ep.Sender = configuration["SmsProviders:Epush:Sender"] ?? string.Empty;
                ep.Url = configuration["SmsProviders:Epush:Url"] ?? string.Empty;
                ep.TestingMode = bool.Parse(configuration["SmsProviders:Epush:TestingMode"] ?? "true");
                ep.TestNumber = configuration["SmsProviders:Epush:TestNumber"] ?? string.Empty;
            });

            // The external provider is given only testing settings, with no credentials or URL.
            options.Providers.Configure<ExternalSmsConfiguration>("external", ext =>
            {
                ext.TestingMode = bool.Parse(configuration["SmsProviders:External:TestingMode"] ?? "true");
                ext.TestNumber = configuration["SmsProviders:External:TestNumber"] ?? string.Empty;
            });
        });
        
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // Registers and starts the worker after all modules are configured; it then runs for the
        // application's lifetime.
        await context.AddBackgroundWorkerAsync<WhatsAppConnectionMonitorWorker>();
    }
}
