// Stand-in for ABP Framework (Volo.Abp.Localization): resources with JSON texts per culture ({"culture":..,"texts":{..}}
// embedded in the resource's assembly), the languages, global (dynamic) contributors that override the static texts,
// the string localizer factory, CultureHelper and localizable strings.
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization
{
    public class AbpLocalizationOptions
    {
        public List<LanguageInfo> Languages { get; } = new();
        public LocalizationResourceDictionary Resources { get; } = new();
        public TypeList<ILocalizationResourceContributor> GlobalContributors { get; } = new();
        public Type DefaultResourceType { get; set; }
    }

    public class LanguageInfo
    {
        public LanguageInfo() { }

        public LanguageInfo(string cultureName, string uiCultureName = null, string displayName = null)
        {
            CultureName = cultureName;
            UiCultureName = uiCultureName ?? cultureName;
            DisplayName = displayName ?? cultureName;
        }

        public string CultureName { get; set; }
        public string UiCultureName { get; set; }
        public string DisplayName { get; set; }
    }

    public class TypeList<TBase> : List<Type>
    {
        public void Add<T>() where T : TBase => Add(typeof(T));
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
    {
        public LocalizationResource Add<TResource>(string defaultCultureName = null)
        {
            var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
            // Replaces an earlier resource of the same type, where ABP throws an AbpException for
            // a resource added twice.
            this[typeof(TResource)] = resource;
            return resource;
        }
    }

    public class LocalizationResource(Type resourceType, string defaultCultureName)
    {
        public Type ResourceType { get; } = resourceType;
        public string ResourceName { get; } = resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.FullName;
        public string DefaultCultureName { get; } = defaultCultureName;
        public List<ILocalizationResourceContributor> Contributors { get; } = new();

        /// <summary>Adds the JSON files embedded in the resource's assembly under the given folder.</summary>
        public LocalizationResource AddVirtualJson(string virtualPath)
        {
            // ABP reads these files through its virtual file system; this stub reads the
            // assembly's manifest resources directly, matching names that contain the path with
            // slashes turned into dots, so "/Localization/Demo" matches resources containing
            // ".Localization.Demo.".
            Contributors.Add(new JsonLocalizationResourceContributor(ResourceType.Assembly, virtualPath.Trim('/').Replace('/', '.')));
            return this;
        }
    }

    public class LocalizationResourceInitializationContext(LocalizationResource resource, IServiceProvider serviceProvider)
    {
        public LocalizationResource Resource { get; } = resource;
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
    }

    public interface ILocalizationResourceContributor
    {
        bool IsDynamic { get; }
        void Initialize(LocalizationResourceInitializationContext context);
        LocalizedString GetOrNull(string cultureName, string name);
        void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary);
    }

    public class JsonLocalizationResourceContributor(Assembly assembly, string folder) : ILocalizationResourceContributor
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = Load(assembly, folder);

        public bool IsDynamic => false;

        public void Initialize(LocalizationResourceInitializationContext context) { }

        public LocalizedString GetOrNull(string cultureName, string name)
            => _texts.TryGetValue(cultureName, out var texts) && texts.TryGetValue(name, out var value) ? new LocalizedString(name, value) : null;

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            foreach (var (name, value) in _texts.GetValueOrDefault(cultureName) ?? new())
            {
                dictionary[name] = new LocalizedString(name, value);
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load(Assembly assembly, string folder)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.Contains("." + folder + ".") && n.EndsWith(".json")))
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)!);
                var json = JObject.Parse(reader.ReadToEnd());
                result[(string)json["culture"]!] = json["texts"]!.ToObject<Dictionary<string, string>>()!;
            }
            return result;
        }
    }

    public class AbpStringLocalizer(LocalizationResource resource, List<ILocalizationResourceContributor> dynamicContributors) : IStringLocalizer
    {
        public LocalizationResource Resource { get; } = resource;

        public LocalizedString this[string name] => GetOrDefault(name, CultureInfo.CurrentUICulture.Name);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var text = this[name];
                return new LocalizedString(name, string.Format(text.Value, arguments), text.ResourceNotFound);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            => GetAllStrings(CultureInfo.CurrentUICulture.Name, includeParentCultures, includeDynamicContributors: true);

        public IEnumerable<LocalizedString> GetAllStrings(string cultureName, bool includeParentCultures, bool includeDynamicContributors)
        {
            var dictionary = new Dictionary<string, LocalizedString>();
            var cultures = includeParentCultures ? CultureChain(cultureName).Reverse() : [cultureName];
            foreach (var culture in cultures)
            {
                foreach (var contributor in Resource.Contributors)
                {
                    contributor.Fill(culture, dictionary);
                }
                if (includeDynamicContributors)
                {
                    dynamicContributors.ForEach(c => c.Fill(culture, dictionary));
                }
            }
            return dictionary.Values;
        }

        private LocalizedString GetOrDefault(string name, string cultureName)
        {
            foreach (var culture in CultureChain(cultureName))
            {
                foreach (var contributor in dynamicContributors.Concat(Enumerable.Reverse(Resource.Contributors)))
                {
                    var text = contributor.GetOrNull(culture, name);
                    if (text != null)
                    {
                        return text;
                    }
                }
            }
            return new LocalizedString(name, name, resourceNotFound: true);
        }

        /// <summary>The culture, its parent ("ar" for "ar-EG"), then the resource's default culture.</summary>
        private IEnumerable<string> CultureChain(string cultureName)
        {
            var chain = new List<string> { cultureName };
            if (cultureName.Contains('-'))
            {
                chain.Add(cultureName.Split('-')[0]);
            }
            if (Resource.DefaultCultureName != null)
            {
                chain.Add(Resource.DefaultCultureName);
            }
            return chain.Distinct();
        }
    }

    public class AbpStringLocalizerFactory(IOptions<AbpLocalizationOptions> options, IServiceProvider serviceProvider)
        : IStringLocalizerFactory, ISingletonDependency
    {
        /// <summary>
        /// For a type with no ABP resource, ABP falls back to its inner ResourceManager-based
        /// factory; this stub throws an AbpException instead.
        /// </summary>
        public IStringLocalizer Create(Type resourceSource)
            => CreateOrNull(options.Value.Resources.GetValueOrDefault(resourceSource))
               ?? throw new AbpException("No localization resource is defined for " + resourceSource.FullName);

        /// <summary>
        /// The location is ignored and null is returned when no resource has this name, whereas ABP
        /// passes this overload on to its inner factory.
        /// </summary>
        public IStringLocalizer Create(string baseName, string location) => CreateByResourceNameOrNull(baseName);

        public IStringLocalizer CreateByResourceNameOrNull(string resourceName)
            => CreateOrNull(options.Value.Resources.Values.FirstOrDefault(r => r.ResourceName == resourceName));

        /// <summary>
        /// Unlike ABP, which caches one localizer per resource, each call builds a new localizer
        /// and creates and initializes fresh instances of every global contributor type.
        /// </summary>
        private IStringLocalizer CreateOrNull(LocalizationResource resource)
        {
            if (resource == null)
            {
                return null;
            }
            var dynamicContributors = options.Value.GlobalContributors
                .Select(t => (ILocalizationResourceContributor)ActivatorUtilities.CreateInstance(serviceProvider, t))
                .ToList();
            dynamicContributors.ForEach(c => c.Initialize(new LocalizationResourceInitializationContext(resource, serviceProvider)));
            return new AbpStringLocalizer(resource, dynamicContributors);
        }
    }

    public static class CultureHelper
    {
        public static IDisposable Use(string culture, string uiCulture = null)
        {
            var (previousCulture, previousUiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture ?? culture);
            return new DisposeAction(() => (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (previousCulture, previousUiCulture));
        }
    }

    public interface ILocalizableString
    {
        LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory);
    }

    public class LocalizableString(Type resourceType, string name) : ILocalizableString
    {
        public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);

        public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory) => stringLocalizerFactory.Create(resourceType)[name];
    }

    public class FixedLocalizableString(string value) : ILocalizableString
    {
        public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory) => new(value, value);
    }
}

namespace Microsoft.Extensions.Localization
{
    using Volo.Abp.Localization;

    public static class AbpStringLocalizerExtensions
    {
        public static Task<IStringLocalizer> CreateByResourceNameOrNullAsync(this IStringLocalizerFactory factory, string resourceName)
            => Task.FromResult(((AbpStringLocalizerFactory)factory).CreateByResourceNameOrNull(resourceName));

        /// <summary>
        /// includeBaseLocalizers is ignored, so strings of inherited resources are never added,
        /// unlike ABP when it is true.
        /// </summary>
        public static Task<IEnumerable<LocalizedString>> GetAllStringsAsync(
            this IStringLocalizer localizer, bool includeParentCultures, bool includeBaseLocalizers, bool includeDynamicContributors)
            => Task.FromResult(((AbpStringLocalizer)localizer).GetAllStrings(CultureInfo.CurrentUICulture.Name, includeParentCultures, includeDynamicContributors));
    }
}
