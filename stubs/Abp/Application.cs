// Stand-in for ABP Framework (Volo.Abp.Ddd.Application): the application service base, whose members come from the service
// provider after construction, as ABP's property injection gives them.
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService;

    /// <summary>
    /// ABP's base class also offers members such as ObjectMapper, Clock and the feature checker,
    /// which this stub does not have.
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        private IStringLocalizer _localizer;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected Type LocalizationResource { get; set; }

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IAbpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAbpAuthorizationService>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
        protected IStringLocalizerFactory StringLocalizerFactory => LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>();
        /// <summary>
        /// This stub throws when no ILoggerFactory is registered, whereas ABP falls back to a null
        /// logger.
        /// </summary>
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);

        protected IStringLocalizer L => _localizer ??= StringLocalizerFactory.Create(
            LocalizationResource ?? LazyServiceProvider.LazyGetRequiredService<IOptions<AbpLocalizationOptions>>().Value.DefaultResourceType);
    }
}

namespace Volo.Abp.Authorization
{
    public interface IAbpAuthorizationService
    {
        Task<bool> IsGrantedAsync(string name);

        /// <summary>Throws <see cref="AbpAuthorizationException"/> unless the current principal is granted the permission.</summary>
        Task CheckAsync(string name);
    }
}
