/*
 * Exposes branch lookups, listing, autocomplete and writes as application-service calls that hand
 * the work to the injected branch manager and wrap results in a ResultDto. Reads get an entity or
 * a queryable from the manager, then apply sorting, paging or projection here and map entities to
 * BranchDto through the BranchMapper extensions. Writes turn the input DTO into create or update
 * args and let the manager persist them. A failed FluentResults result becomes a failed ResultDto
 * with the same errors.
 */
using FluentResults;
using Melteria.Management.Args.Branch;
using Melteria.Management.EventArgs;
using Melteria.Management.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
namespace Melteria.Management.Branch
{
    public class BranchAppService : ApplicationService, IBranchAppService
    {
        private readonly IBranchManager BranchManager;

        public BranchAppService(IBranchManager branchManager)
        {
            BranchManager = branchManager;
        }

        public async Task<ResultDto<BranchDto>> GetAsync(Guid id)
        {
            // Value is read without checking IsFailed, so a failed lookup raises the FluentResults
            // exception instead of returning a failed ResultDto.
            var branch = (await BranchManager.GetAsync(id)).Value;
            var result = branch.ToBranchDto();
            return Result.Ok(result).ToResultDto();

        }

        public async Task<ResultDto<PagedResultDto<BranchDto>>> GetListAsync(BranchGetListDto input)
        {
            var baseQuery = (await BranchManager.CreateFilteredQuery(input.ToBranchCreateFilteredQueryArgs()))
                .Value;

            // The count runs before sorting and paging so TotalCount covers every filtered row:
            // with 45 matches, SkipCount 20 and MaxResultCount 10, Items holds 10 branches while
            // TotalCount stays 45.
            var totalCount = await AsyncExecuter.CountAsync(baseQuery);

            baseQuery = baseQuery.ApplySorting(input.Sorting)
                .ApplyPaging(input.SkipCount, input.MaxResultCount);

            var list = await AsyncExecuter.ToListAsync(baseQuery);


            var result = new PagedResultDto<BranchDto>
            {
                Items = list.Select(x => x.ToBranchDto()).ToList(),
                TotalCount = totalCount
            };
            return Result.Ok(result).ToResultDto();

        }

        public async Task<ResultDto<List<SelectTwoDto<Guid>>>> GetBranchsSelectTwoList()
        {
            var baseQuery = (await BranchManager.GetQueryableAsync()).Value;



            // The projection runs inside the query so only Id and Name are selected, and no filter
            // is added beyond what GetQueryableAsync returns.
            var query = await baseQuery
                .Select(c => new SelectTwoDto<Guid>(c.Id)
                {
                    Text = c.Name

                }).ToListAsync();


            return Result.Ok(query).ToResultDto();


        }

        public async Task<ResultDto<BranchDto>> CreateAsync(CreateUpdateBranchDto input)
        {

            // The Id is generated here and carried through the create args, so the entity has its
            // key before the manager receives it.
            var entity = BranchEntity.Create(input.ToCreateBranchArgs(GuidGenerator.Create()));

            var result = await BranchManager.CreateAsync(entity);
            if (result.IsFailed)
                return Result.Fail<BranchDto>(result.Errors).ToResultDto();


            return Result.Ok(result.ValueOrDefault.ToBranchDto()).ToResultDto();
        }

        public async Task<ResultDto<BranchDto>> UpdateAsync(Guid id, CreateUpdateBranchDto input)
        {
            var entity = (await BranchManager.GetAsync(id)).Value;
            var updateDto = input.ToUpdateBranchArgs();
            var result = await BranchManager.UpdateAsync(entity, updateDto);
            if (result.IsFailed)
                return Result.Fail<BranchDto>(result.Errors).ToResultDto();

            return Result.Ok(result.ValueOrDefault.ToBranchDto()).ToResultDto();
        }

        public async Task<ResultDto> DeleteAsync(Guid id)
        {
            var result = await BranchManager.DeleteAsync(id);

            if (result.IsFailed)
                return Result.Fail<bool>(result.Errors).ToResultDto();
            return Result.Ok().ToResultDto();
        }

        public async Task<ResultDto<PagedResultSelectDto<SelectTwoDto<Guid>>>> GetBranchNamesForAutoCompleteAsync(string term)
        {
            // Matching is by substring after trimming and lowercasing both sides, so the term "
            // nor " finds "North Side"; the query runs synchronously and is not paged.
            var query = (await BranchManager.GetQueryableAsync()).Value
     .Where(x => x.Name.Trim().ToLower().Contains(term.Trim().ToLower())) // Filter
     .Select(x => new SelectTwoDto<Guid>(x.Id) // Project results
     {
         Text = x.Name
     })
     .ToList();

            var pagedResult = new PagedResultSelectDto<SelectTwoDto<Guid>>();
            pagedResult.Results = query;
            // Without paging, TotalCount equals the number of results returned.
            pagedResult.TotalCount = query.Count;
            return Result.Ok(pagedResult).ToResultDto();



        }
    }
}
