using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.Identity;

public interface IMelteriaIdentityUserAppService : IApplicationService
{
    /// <summary>Staff users: those in none of the roles Patient, ReferringPhysician, Insurer.</summary>
    Task<PagedResultDto<IdentityUserWithRolesDto>> MelteriaGetListAsync(IdentityUserGetListDto input);
}
