/*
 * Contract of platform users, with each answer wrapped in ResultDto. Edits pair
 * GetUpdatePlatformUserAsync, which returns the update payload, with UpdatePlatformUserAsync.
 * Activation is set to the passed flag. Branch roles come as pages grouped per branch, or as a
 * plain list of default role names for a user id.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.PlatformUser;

public interface IPlatformUserAppService : IApplicationService
{
    Task<ResultDto<PlatformUserDto>> CreatePlatformUserAsync(CreatePlatformUserDto input);
    Task<ResultDto<PagedResultDto<PlatformUserDto>>> GetListAsync(PlatformUserGetListDto input);
    Task<ResultDto<UpdatePlatformUserDto>> GetUpdatePlatformUserAsync(Guid id);
    Task<ResultDto<PlatformUserDto>> ToggleUserActivationAsync(Guid id, bool isActive);
    Task<ResultDto<PlatformUserDto>> UpdatePlatformUserAsync(Guid id, UpdatePlatformUserDto input);
    Task<ResultDto> DeletePlatformUserAsync(Guid id);
    Task<ResultDto<PagedResultDto<PlatformUserBranchRolesDto>>> GetPlatformUserBranchRoleDtoListAsync(Guid id);
    Task<ResultDto<PagedResultDto<PlatformUserBranchRolesDto>>> GetPlatformUserBranchRoleDtoListByUserIdAsync(Guid id);
    Task<ResultDto<List<string>>> GetPlatformUserDefaultBranchRolesByUserIdAsync(Guid userId);
}
