/*
 * Contract of the branch service, with each answer wrapped in ResultDto. Create and update share
 * one payload, delete returns a bare ResultDto, and two lookups give id-and-text options: the
 * whole list, or one page matching a search term.
 */
using Melteria.Management.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.Branch;

public interface IBranchAppService : IApplicationService
{
    Task<ResultDto<BranchDto>> GetAsync(Guid id);
    Task<ResultDto<PagedResultDto<BranchDto>>> GetListAsync(BranchGetListDto input);
    Task<ResultDto<List<SelectTwoDto<Guid>>>> GetBranchsSelectTwoList();
    Task<ResultDto<BranchDto>> CreateAsync(CreateUpdateBranchDto input);
    Task<ResultDto<BranchDto>> UpdateAsync(Guid id, CreateUpdateBranchDto input);
    Task<ResultDto> DeleteAsync(Guid id);
    Task<ResultDto<PagedResultSelectDto<SelectTwoDto<Guid>>>> GetBranchNamesForAutoCompleteAsync(string term);
}
