using Volo.Abp.Application.Services;

namespace Melteria.Management.PermissionCheck;

public interface IUserPermissionCheckAppService : IApplicationService
{
    /// <summary>Whether the user is granted each of the permission names (every name answered, false by default).</summary>
    Task<Dictionary<string, bool>> CheckAsync(Guid userId, List<string> names);
}
