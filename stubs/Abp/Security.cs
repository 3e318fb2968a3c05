// Stand-in for ABP Framework (Volo.Abp.Security): claim types, the current principal accessor (HTTP user, or one set with
// Change), the current user and the current service client read from it.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Security.Claims
{
    /// <summary>
    /// Constants in this stub; in ABP these are static properties that an application can reassign
    /// at startup, whereas a const value is fixed into the code that reads it.
    /// </summary>
    public static class AbpClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string Name = ClaimTypes.GivenName;
        public const string SurName = ClaimTypes.Surname;
        public const string Role = ClaimTypes.Role;
        public const string Email = ClaimTypes.Email;
        public const string TenantId = "tenantid";
        public const string ClientId = "client_id";
    }

    public class AbpClaimsPrincipalFactoryOptions
    {
        public bool IsDynamicClaimsEnabled { get; set; }
        public List<string> DynamicClaims { get; } = new();
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    public class CurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal> Ambient = new();

        public ClaimsPrincipal Principal => Ambient.Value ?? httpContextAccessor.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var previous = Ambient.Value;
            Ambient.Value = principal;
            return new DisposeAction(() => Ambient.Value = previous);
        }
    }

    public static class CurrentPrincipalAccessorExtensions
    {
        /// <summary>Acts as the given user (no roles, no tenant claim).</summary>
        public static IDisposable Change(this ICurrentPrincipalAccessor accessor, Guid userId)
            => accessor.Change(new ClaimsPrincipal(new ClaimsIdentity([new Claim(AbpClaimTypes.UserId, userId.ToString())], "Change")));

        public static Guid? FindUserId(this ClaimsPrincipal principal)
            => Guid.TryParse(principal?.FindFirst(AbpClaimTypes.UserId)?.Value, out var id) ? id : null;

        public static Guid? FindTenantId(this ClaimsPrincipal principal)
            => Guid.TryParse(principal?.FindFirst(AbpClaimTypes.TenantId)?.Value, out var id) ? id : null;
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string UserName { get; }
        string Name { get; }
        string SurName { get; }
        string Email { get; }
        Guid? TenantId { get; }
        string[] Roles { get; }
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        private ClaimsPrincipal Principal => principalAccessor.Principal;

        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => Principal.FindUserId();
        public string UserName => Principal?.FindFirst(AbpClaimTypes.UserName)?.Value;
        public string Name => Principal?.FindFirst(AbpClaimTypes.Name)?.Value;
        public string SurName => Principal?.FindFirst(AbpClaimTypes.SurName)?.Value;
        public string Email => Principal?.FindFirst(AbpClaimTypes.Email)?.Value;
        public Guid? TenantId => Principal.FindTenantId();
        public string[] Roles => Principal?.FindAll(AbpClaimTypes.Role).Select(c => c.Value).Distinct().ToArray() ?? [];
    }
}

namespace Volo.Abp.Clients
{
    public interface ICurrentClient
    {
        string Id { get; }
        bool IsAuthenticated { get; }
    }

    public class CurrentClient(ICurrentPrincipalAccessor principalAccessor) : ICurrentClient, ITransientDependency
    {
        public string Id => principalAccessor.Principal?.FindFirst(AbpClaimTypes.ClientId)?.Value;
        public bool IsAuthenticated => Id != null;
    }
}
