using FluentResults;
using Melteria.Management.Args.PlatformArgs;

namespace Melteria.Management.Platform;

public interface IPlatformUserManager
{
    Task<Result<PlatformUserEntity>> CreateAsync(PlatformUserEntity entity);
    Task<Result<IQueryable<PlatformUserEntity>>> CreateFilteredQuery(PlatformUserCreateFilteredQueryArgs args);

    /// <summary>A null value when there is no such platform user.</summary>
    Task<Result<PlatformUserEntity>> GetAsync(Guid id);

    /// <summary>A null value when no platform user is bound to that identity user.</summary>
    Task<Result<PlatformUserEntity>> GetPlatformUserByUserIdAsync(Guid userId);

    Task<Result<PlatformUserEntity>> UpdateAsync(PlatformUserEntity entity, UpdatePlatformUserArgs args);
    Task<Result<PlatformUserEntity>> ToggleUserActivationAsync(PlatformUserEntity entity, bool isActive);
    Task<Result> DeleteAsync(Guid id);
}
