// Stand-in for ABP Framework (Volo.Abp.Core, Ddd.Application.Contracts, Guids, Linq, AutoMapper, Json): exceptions,
// extension methods, DTO bases, GUIDs, the async LINQ executer, and the core service registrations.
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Volo.Abp
{
    public class AbpException(string message = null, Exception innerException = null) : Exception(message, innerException);

    public class BusinessException(
        string code = null, string message = null, string details = null, Exception innerException = null,
        LogLevel logLevel = LogLevel.Warning) : AbpException(message ?? code, innerException)
    {
        public string Code { get; set; } = code;
        public string Details { get; set; } = details;
        public LogLevel LogLevel { get; set; } = logLevel;
    }

    public class UserFriendlyException(
        string message, string code = null, string details = null, Exception innerException = null,
        LogLevel logLevel = LogLevel.Warning) : BusinessException(code, message, details, innerException, logLevel);

    public static class AbpCoreServices
    {
        public static void Add(IServiceCollection services)
        {
            services.AddLogging();
            services.AddOptions();
            services.AddHttpClient();
            services.AddDistributedMemoryCache();
            services.AddDataProtection();
            services.AddHttpContextAccessor();
            services.AddTransient<Volo.Abp.DependencyInjection.IAbpLazyServiceProvider>(sp => new Volo.Abp.DependencyInjection.AbpLazyServiceProvider(sp));
            services.AddTransient(typeof(Microsoft.Extensions.Localization.IStringLocalizer<>), typeof(Microsoft.Extensions.Localization.StringLocalizer<>));
            services.AddSingleton(typeof(Volo.Abp.Caching.IDistributedCache<>), typeof(Volo.Abp.Caching.DistributedCache<>));
            services.AddTransient(typeof(Volo.Abp.Domain.Repositories.IRepository<,>), typeof(Volo.Abp.Domain.Repositories.EfCoreRepository<,>));
            services.AddSingleton<IMapper>(sp => new MapperConfiguration(
                c => c.AddMaps(sp.GetRequiredService<IOptions<Volo.Abp.AutoMapper.AbpAutoMapperOptions>>().Value.Assemblies)).CreateMapper());
        }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException(string message = "Authorization failed! Given policy has not granted.") : AbpException(message);
}

namespace Volo.Abp.Validation
{
    public class AbpValidationException(string message, IList<ValidationResult> validationErrors) : AbpException(message)
    {
        public IList<ValidationResult> ValidationErrors { get; } = validationErrors;
    }
}

namespace Volo.Abp.Data
{
    public class AbpDbConcurrencyException(string message, Exception innerException = null) : AbpException(message, innerException);
}

namespace Volo.Abp.Auditing
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableAuditingAttribute : Attribute;
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>Time-ordered GUIDs, as ABP's sequential generator gives.</summary>
    public class SequentialGuidGenerator : IGuidGenerator, Volo.Abp.DependencyInjection.ISingletonDependency
    {
        /// <summary>
        /// Always gives a standard version-7 GUID, with no option for where the time part sits in
        /// the bytes, unlike ABP, whose generator orders the bytes by its configured sequential
        /// GUID type.
        /// </summary>
        public Guid Create() => Guid.CreateVersion7();
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<int> CountAsync<T>(IQueryable<T> queryable);
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, Volo.Abp.DependencyInjection.ISingletonDependency
    {
        /// <summary>
        /// Falls back to a synchronous Count or ToList only for queries that are not
        /// IAsyncEnumerable, as ABP does, but this stub offers just these two operations, while
        /// ABP's executer also has Any, First, Single, Sum and more.
        /// </summary>
        public Task<int> CountAsync<T>(IQueryable<T> queryable)
            => queryable is IAsyncEnumerable<T> ? queryable.CountAsync() : Task.FromResult(queryable.Count());

        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable)
            => queryable is IAsyncEnumerable<T> ? queryable.ToListAsync() : Task.FromResult(queryable.ToList());
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        public void AddMaps<TModule>() => Assemblies.Add(typeof(TModule).Assembly);
    }
}

namespace Volo.Abp.Json.Newtonsoft
{
    /// <summary>
    /// Empty module that configures nothing, unlike ABP's, which makes Newtonsoft.Json the
    /// serializer behind ABP's JSON abstraction.
    /// </summary>
    public class AbpJsonNewtonsoftModule : Volo.Abp.Modularity.AbpModule;
}

namespace Volo.Abp.Account
{
    /// <summary>
    /// Empty module that registers no account application services, unlike ABP's.
    /// </summary>
    public class AbpAccountApplicationModule : Volo.Abp.Modularity.AbpModule;
}

namespace Volo.Abp.FeatureManagement
{
    public class AbpFeatureManagementApplicationModule : Volo.Abp.Modularity.AbpModule;
}

namespace Volo.Abp.Application.Dtos
{
    public class PagedResultDto<T>
    {
        public PagedResultDto() { }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public IReadOnlyList<T> Items { get; set; } = new List<T>();
        public long TotalCount { get; set; }
    }

    public class PagedResultRequestDto
    {
        public int SkipCount { get; set; }
        /// <summary>
        /// MaxResultCount has no range or upper-limit check here, unlike ABP, which rejects values
        /// above its MaxMaxResultCount (1000 by default).
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public string Sorting { get; set; }
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);
    }
}

namespace System.Collections.Generic
{
    public static class AbpCollectionExtensions
    {
        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source.Contains(item))
            {
                return false;
            }
            source.Add(item);
            return true;
        }

        public static TValue GetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.TryGetValue(key, out var value) ? value : default;
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
            => condition ? query.Where(predicate) : query;

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
            => query.Skip(skipCount).Take(maxResultCount);
    }
}
