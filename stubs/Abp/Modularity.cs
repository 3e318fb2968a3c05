// Stand-in for ABP Framework (Volo.Abp.Core): modules, [DependsOn], and the conventional dependency injection.
using System.Reflection;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Modularity;

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency { }
    public interface ISingletonDependency { }
    public interface IScopedDependency { }

    /// <summary>
    /// Only ReplaceServices is read here; ABP's attribute also has Lifetime and TryRegister, so in
    /// this stub the lifetime comes from the marker interfaces alone and registrations are always
    /// added, never tried.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DependencyAttribute : Attribute
    {
        public bool ReplaceServices { get; set; }
    }

    /// <summary>
    /// This stub's attribute has no IncludeDefaults or IncludeSelf, and the class is registered as
    /// itself whether or not the attribute is present; in ABP, an explicit attribute exposes
    /// default interfaces or the class itself only when those flags are set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExposeServicesAttribute(params Type[] serviceTypes) : Attribute
    {
        public Type[] ServiceTypes { get; } = serviceTypes;
    }

    public interface IExposeKeyedService
    {
        Type ServiceType { get; }
        object ServiceKey { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ExposeKeyedServiceAttribute<TService>(object serviceKey) : Attribute, IExposeKeyedService
    {
        public Type ServiceType => typeof(TService);
        public object ServiceKey { get; } = serviceKey;
    }

    public interface IAbpLazyServiceProvider
    {
        T LazyGetRequiredService<T>();
        T LazyGetService<T>();
    }

    public class AbpLazyServiceProvider(IServiceProvider serviceProvider) : IAbpLazyServiceProvider
    {
        private readonly Dictionary<Type, object> _cache = new();

        public T LazyGetRequiredService<T>() => (T)Get(typeof(T), required: true);

        public T LazyGetService<T>() => (T)Get(typeof(T), required: false);

        private object Get(Type type, bool required)
        {
            if (!_cache.TryGetValue(type, out var service))
            {
                service = required ? serviceProvider.GetRequiredService(type) : serviceProvider.GetService(type);
                _cache[type] = service;
            }
            return service;
        }
    }
}

namespace Volo.Abp.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
    {
        public Type[] DependedTypes { get; } = dependedTypes;
    }

    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    /// <summary>
    /// Only ConfigureServices and OnApplicationInitializationAsync exist and run in this stub; ABP
    /// modules also have PreConfigureServices, PostConfigureServices, pre- and post-initialization
    /// hooks and a shutdown hook, and ABP calls each of them in module order.
    /// </summary>
    public abstract class AbpModule
    {
        internal ServiceConfigurationContext ServiceConfigurationContext { get; set; }

        public virtual void ConfigureServices(ServiceConfigurationContext context) { }

        public virtual Task OnApplicationInitializationAsync(ApplicationInitializationContext context) => Task.CompletedTask;

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
            => ServiceConfigurationContext.Services.Configure(configureOptions);

        protected void Configure<TOptions>(IConfiguration configuration) where TOptions : class
            => ServiceConfigurationContext.Services.Configure<TOptions>(configuration);
    }

    /// <summary>The loaded modules, dependencies first.</summary>
    public class AbpModuleList(List<AbpModule> modules)
    {
        public IReadOnlyList<AbpModule> Modules { get; } = modules;

        public IEnumerable<Assembly> Assemblies => Modules.Select(m => m.GetType().Assembly).Distinct();
    }
}

namespace Volo.Abp
{
    public class ApplicationInitializationContext(IServiceProvider serviceProvider)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
        public Microsoft.AspNetCore.Builder.IApplicationBuilder ApplicationBuilder { get; init; }

        public Microsoft.AspNetCore.Builder.IApplicationBuilder GetApplicationBuilder() => ApplicationBuilder;
    }

    public static class AbpApplicationExtensions
    {
        /// <summary>Loads the module graph depth-first, registers each module assembly by convention and runs ConfigureServices.</summary>
        public static AbpModuleList AddApplication<TStartupModule>(this IServiceCollection services, IConfiguration configuration)
            where TStartupModule : AbpModule
        {
            services.Replace(ServiceDescriptor.Singleton(configuration));
            var modules = new List<AbpModule>();
            Visit(typeof(TStartupModule), modules, new HashSet<Type>());
            var moduleList = new AbpModuleList(modules);
            services.AddSingleton(moduleList);
            AbpCoreServices.Add(services);
            foreach (var assembly in moduleList.Assemblies)
            {
                ConventionalRegistrar.AddAssembly(services, assembly);
            }
            foreach (var module in modules)
            {
                module.ServiceConfigurationContext = new ServiceConfigurationContext(services);
                module.ConfigureServices(module.ServiceConfigurationContext);
            }
            return moduleList;
        }

        /// <summary>Runs each module's OnApplicationInitializationAsync, dependencies first.</summary>
        public static async Task InitializeApplicationAsync(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
        {
            var context = new ApplicationInitializationContext(app.ApplicationServices) { ApplicationBuilder = app };
            foreach (var module in app.ApplicationServices.GetRequiredService<AbpModuleList>().Modules)
            {
                await module.OnApplicationInitializationAsync(context);
            }
        }

        private static void Visit(Type moduleType, List<AbpModule> modules, HashSet<Type> visited)
        {
            if (!visited.Add(moduleType))
            {
                return;
            }
            foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
            {
                Visit(dependency, modules, visited);
            }
            modules.Add((AbpModule)Activator.CreateInstance(moduleType));
        }
    }

    /// <summary>ABP's conventional registration: ITransient/ISingleton/IScopedDependency classes as themselves, their default
    /// interfaces (I + a suffix of the class name), [ExposeServices], [ExposeKeyedService], event handler interfaces;
    /// FluentValidation validators as IValidator&lt;T&gt;.</summary>
    public static class ConventionalRegistrar
    {
        public static void AddAssembly(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                foreach (var validator in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
                {
                    services.AddTransient(validator, type);
                }

                var lifetime = typeof(ISingletonDependency).IsAssignableFrom(type) ? ServiceLifetime.Singleton
                    : typeof(IScopedDependency).IsAssignableFrom(type) ? ServiceLifetime.Scoped
                    : typeof(ITransientDependency).IsAssignableFrom(type) ? ServiceLifetime.Transient
                    : (ServiceLifetime?)null;
                if (lifetime == null)
                {
                    continue;
                }

                var replace = type.GetCustomAttribute<DependencyAttribute>()?.ReplaceServices == true;
                var exposed = type.GetCustomAttribute<ExposeServicesAttribute>()?.ServiceTypes.ToList()
                              ?? type.GetInterfaces().Where(i => !i.IsGenericType && type.Name.EndsWith(i.Name.Substring(1))).ToList();
                exposed.AddRange(type.GetInterfaces().Where(i => typeof(IEventHandler).IsAssignableFrom(i) && i.IsGenericType));

                services.Add(ServiceDescriptor.Describe(type, sp => Create(sp, type), lifetime.Value));
                foreach (var serviceType in exposed.Distinct().Where(s => s != type))
                {
                    var descriptor = ServiceDescriptor.Describe(serviceType, sp => sp.GetRequiredService(type), lifetime.Value);
                    if (replace)
                    {
                        services.RemoveAll(serviceType);
                    }
                    services.Add(descriptor);
                }
                foreach (var keyed in type.GetCustomAttributes().OfType<IExposeKeyedService>())
                {
                    services.Add(ServiceDescriptor.DescribeKeyed(keyed.ServiceType, keyed.ServiceKey, (sp, _) => sp.GetRequiredService(type), lifetime.Value));
                }
            }
        }

        /// <summary>Creates the instance and sets a LazyServiceProvider property, as ABP's property injection does.</summary>
        public static object Create(IServiceProvider serviceProvider, Type type)
        {
            var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
            // Only this one property is filled here; with its Autofac integration, ABP injects
            // every public settable property whose type it can resolve.
            var property = type.GetProperty("LazyServiceProvider");
            if (property?.PropertyType == typeof(IAbpLazyServiceProvider) && property.CanWrite)
            {
                property.SetValue(instance, new AbpLazyServiceProvider(serviceProvider));
            }
            return instance;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpServiceCollectionExtensions
    {
        public static IConfiguration GetConfiguration(this IServiceCollection services)
            => (IConfiguration)services.Last(d => d.ServiceType == typeof(IConfiguration) && d.ImplementationInstance != null).ImplementationInstance;
    }
}
