// Stand-in for ABP Framework (Volo.Abp.Authorization.Abstractions): permission definitions gathered from the modules'
// PermissionDefinitionProviders.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;

namespace Volo.Abp.Authorization.Permissions
{
    public interface IPermissionDefinitionProvider
    {
        void Define(IPermissionDefinitionContext context);
    }

    public abstract class PermissionDefinitionProvider : IPermissionDefinitionProvider, ITransientDependency
    {
        public abstract void Define(IPermissionDefinitionContext context);
    }

    public interface IPermissionDefinitionContext
    {
        PermissionGroupDefinition AddGroup(string name, ILocalizableString displayName = null);
        PermissionGroupDefinition GetGroupOrNull(string name);
    }

    public class PermissionGroupDefinition(string name, ILocalizableString displayName)
    {
        public string Name { get; } = name;
        public ILocalizableString DisplayName { get; } = displayName ?? new FixedLocalizableString(name);
        public List<PermissionDefinition> Permissions { get; } = new();

        public PermissionDefinition AddPermission(string name, ILocalizableString displayName = null)
        {
            var permission = new PermissionDefinition(name, displayName, null);
            Permissions.Add(permission);
            return permission;
        }

        public List<PermissionDefinition> GetPermissionsWithChildren()
            => Permissions.SelectMany(p => p.GetWithChildren()).ToList();
    }

    public class PermissionDefinition(string name, ILocalizableString displayName, PermissionDefinition parent)
    {
        public string Name { get; } = name;
        public ILocalizableString DisplayName { get; } = displayName ?? new FixedLocalizableString(name);
        public PermissionDefinition Parent { get; } = parent;
        public List<PermissionDefinition> Children { get; } = new();

        public PermissionDefinition AddChild(string name, ILocalizableString displayName = null)
        {
            var child = new PermissionDefinition(name, displayName, this);
            Children.Add(child);
            return child;
        }

        public IEnumerable<PermissionDefinition> GetWithChildren() => new[] { this }.Concat(Children.SelectMany(c => c.GetWithChildren()));
    }

    public interface IPermissionDefinitionManager
    {
        Task<PermissionDefinition> GetOrNullAsync(string name);
        Task<IReadOnlyList<PermissionGroupDefinition>> GetGroupsAsync();
        Task<IReadOnlyList<PermissionDefinition>> GetPermissionsAsync();
    }

    /// <summary>
    /// Registered as transient, so each new instance runs every provider again on its first lookup;
    /// ABP keeps the defined groups in a singleton store.
    /// </summary>
    public class PermissionDefinitionManager(IEnumerable<IPermissionDefinitionProvider> providers)
        : IPermissionDefinitionManager, IPermissionDefinitionContext, ITransientDependency
    {
        private readonly Dictionary<string, PermissionGroupDefinition> _groups = new();
        private bool _defined;

        /// <summary>
        /// A repeated group name silently replaces the earlier group in this stub, whereas ABP
        /// throws when a group name is added twice.
        /// </summary>
        public PermissionGroupDefinition AddGroup(string name, ILocalizableString displayName = null)
            => _groups[name] = new PermissionGroupDefinition(name, displayName);

        public PermissionGroupDefinition GetGroupOrNull(string name) => _groups.GetValueOrDefault(name);

        public async Task<PermissionDefinition> GetOrNullAsync(string name)
            => (await GetPermissionsAsync()).FirstOrDefault(p => p.Name == name);

        public Task<IReadOnlyList<PermissionGroupDefinition>> GetGroupsAsync()
        {
            if (!_defined)
            {
                _defined = true;
                foreach (var provider in providers)
                {
                    provider.Define(this);
                }
            }
            return Task.FromResult<IReadOnlyList<PermissionGroupDefinition>>(_groups.Values.ToList());
        }

        public async Task<IReadOnlyList<PermissionDefinition>> GetPermissionsAsync()
            => (await GetGroupsAsync()).SelectMany(g => g.GetPermissionsWithChildren()).ToList();
    }
}
