/*
 * Contract of the branch domain service, where every member answers with a FluentResults result.
 * In BranchManager, failures arise only for a duplicate code on create or update and an unknown id
 * on delete.
 */
using FluentResults;
using Melteria.Management.Args.Branch;

namespace Melteria.Management.Branch;

public interface IBranchManager
{
    /// <summary>Throws <see cref="Volo.Abp.Domain.Entities.EntityNotFoundException"/> when there is no such branch.</summary>
    Task<Result<BranchEntity>> GetAsync(Guid id);
    Task<Result<IQueryable<BranchEntity>>> CreateFilteredQuery(BranchCreateFilteredQueryArgs args);
    Task<Result<IQueryable<BranchEntity>>> GetQueryableAsync();
    Task<Result<BranchEntity>> CreateAsync(BranchEntity entity);
    Task<Result<BranchEntity>> UpdateAsync(BranchEntity entity, UpdateBranchArgs args);
    Task<Result> DeleteAsync(Guid id);
}
