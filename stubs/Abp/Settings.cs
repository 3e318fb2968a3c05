// Stand-in for ABP Framework (Volo.Abp.Settings, Volo.Abp.SettingManagement): a setting resolves user -> tenant -> global
// (rows of the settings table) -> configuration "Settings:<name>" -> the modules' defaults; the manager writes the table.
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);
    }

    public class AbpSettingOptions
    {
        public Dictionary<string, string> DefaultValues { get; } = new();
    }

    public static class SettingProviderExtensions
    {
        public static async Task<T> GetAsync<T>(this ISettingProvider settingProvider, string name, T defaultValue = default) where T : struct
        {
            var value = await settingProvider.GetOrNullAsync(name);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value)!;
        }
    }

    public class SettingProvider(
        SettingStore settingStore, ICurrentUser currentUser, ICurrentTenant currentTenant,
        IConfiguration configuration, IOptions<AbpSettingOptions> options) : ISettingProvider, ITransientDependency
    {
        /// <summary>
        /// An undefined name falls through to null here, while ABP's SettingProvider throws for a
        /// setting without a definition and also decrypts encrypted ones.
        /// </summary>
        public async Task<string> GetOrNullAsync(string name)
        {
            if (currentUser.Id.HasValue)
            {
                var userValue = await settingStore.GetOrNullAsync(name, SettingStore.User, currentUser.Id.ToString());
                if (userValue != null)
                {
                    return userValue;
                }
            }
            return await settingStore.GetOrNullAsync(name, SettingStore.Tenant, currentTenant.Id?.ToString())
                   ?? await settingStore.GetOrNullAsync(name, SettingStore.Global, null)
                   ?? configuration["Settings:" + name]
                   ?? options.Value.DefaultValues.GetValueOrDefault(name);
        }
    }
}

namespace Volo.Abp.SettingManagement
{
    public class Setting : Entity<Guid>
    {
        protected Setting() { }

        /// <summary>
        /// The constructor takes any name and value unchecked, while ABP's Setting rejects a null
        /// or blank name and a null value.
        /// </summary>
        public Setting(Guid id, string name, string value, string providerName, string providerKey) : base(id)
        {
            Name = name;
            Value = value;
            ProviderName = providerName;
            ProviderKey = providerKey;
        }

        public virtual string Name { get; protected set; }
        public virtual string Value { get; set; }
        public virtual string ProviderName { get; protected set; }
        public virtual string ProviderKey { get; protected set; }
    }

    /// <summary>Rows of the settings table: provider "U" (user id), "T" (tenant id, none for the host) or "G".</summary>
    public class SettingStore(IRepository<Setting, Guid> repository, IUnitOfWorkManager unitOfWorkManager) : ITransientDependency
    {
        public const string User = "U", Tenant = "T", Global = "G";

        /// <summary>
        /// This stub queries the table on every call, while ABP's setting store answers from a
        /// distributed cache.
        /// </summary>
        public async Task<string> GetOrNullAsync(string name, string providerName, string providerKey)
        {
            using var uow = unitOfWorkManager.Begin();
            return (await FindAsync(name, providerName, providerKey))?.Value;
        }

        public async Task SetAsync(string name, string value, string providerName, string providerKey)
        {
            using var uow = unitOfWorkManager.Begin();
            var setting = await FindAsync(name, providerName, providerKey);
            if (setting == null)
            {
                await repository.InsertAsync(new Setting(Guid.NewGuid(), name, value, providerName, providerKey), autoSave: true);
            }
            else
            {
                setting.Value = value;
                await repository.UpdateAsync(setting, autoSave: true);
            }
            await uow.CompleteAsync();
        }

        private async Task<Setting> FindAsync(string name, string providerName, string providerKey)
            => await (await repository.GetQueryableAsync())
                .FirstOrDefaultAsync(s => s.Name == name && s.ProviderName == providerName && s.ProviderKey == providerKey);
    }

    public interface ISettingManager
    {
        Task SetForCurrentTenantAsync(string name, string value);
        Task SetForCurrentUserAsync(string name, string value);
        Task SetGlobalAsync(string name, string value);
    }

    /// <summary>
    /// This stub writes any name and value as given, while ABP's SettingManager first looks up the
    /// setting's definition and throws when there is none.
    /// </summary>
    public class SettingManager(SettingStore settingStore, ICurrentTenant currentTenant, ICurrentUser currentUser) : ISettingManager, ITransientDependency
    {
        public Task SetForCurrentTenantAsync(string name, string value)
            => settingStore.SetAsync(name, value, SettingStore.Tenant, currentTenant.Id?.ToString());

        public Task SetForCurrentUserAsync(string name, string value)
            => settingStore.SetAsync(name, value, SettingStore.User,
                (currentUser.Id ?? throw new AbpException("There is no current user.")).ToString());

        public Task SetGlobalAsync(string name, string value) => settingStore.SetAsync(name, value, SettingStore.Global, null);
    }

    public class AbpSettingManagementApplicationModule : AbpModule;

    public static class SettingManagementDbContextModelCreatingExtensions
    {
        public static void ConfigureSettingManagement(this ModelBuilder builder)
            => builder.Entity<Setting>(b =>
            {
                b.ToTable("AbpSettings");
                b.Property(s => s.Name).IsRequired().HasMaxLength(128);
                b.Property(s => s.ProviderName).HasMaxLength(64);
                b.Property(s => s.ProviderKey).HasMaxLength(64);
                b.HasIndex(s => new { s.Name, s.ProviderName, s.ProviderKey });
            });
    }
}
