/*
 * Contract of the insurer user service; each user belongs to a provider picked from the eligible
 * list. Answers come wrapped in ResultDto. Create and update take different payloads, and
 * activation switches through two calls that return no payload.
 */
using Melteria.Management.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.InsurerUser;

public interface IInsurerUserAppService : IApplicationService
{
    Task<ResultDto<InsurerUserDto>> GetAsync(Guid id);
    Task<ResultDto<PagedResultDto<InsurerUserDto>>> GetListAsync(InsurerUserGetListDto input);

    /// <summary>The active providers that pay by credit.</summary>
    Task<ResultDto<List<SelectTwoDto<Guid>>>> GetEligibleProvidersAsync();

    Task<ResultDto<InsurerUserDto>> CreateAsync(CreateInsurerUserDto input);
    Task<ResultDto<InsurerUserDto>> UpdateAsync(Guid id, UpdateInsurerUserDto input);
    Task<ResultDto> ActivateAsync(Guid id);
    Task<ResultDto> DeactivateAsync(Guid id);
}
