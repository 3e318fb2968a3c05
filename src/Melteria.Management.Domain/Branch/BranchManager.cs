/*
 * Domain service for branch reads and writes over the generic repository, answering with
 * FluentResults. Create and update refuse a Code already held by another branch, with a localized
 * AlreadyExists message, and only then save with autoSave. Delete reports NotFound for an unknown
 * id. The filtered query is returned unexecuted, so callers can still page or project it.
 */
using FluentResults;
using Melteria.Management.Args.Branch;
using Melteria.Management.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Management.Branch;

public class BranchManager : DomainService, IBranchManager
{
    private readonly IRepository<BranchEntity, Guid> Repository;
    private readonly IStringLocalizer<ManagementResource> Localizer;

    public BranchManager(IRepository<BranchEntity, Guid> repository, IStringLocalizer<ManagementResource> localizer)
    {
        Repository = repository;
        Localizer = localizer;
    }

    public async Task<Result<BranchEntity>> GetAsync(Guid id)
    {
        return Result.Ok(await Repository.GetAsync(id));
    }

    public async Task<Result<IQueryable<BranchEntity>>> CreateFilteredQuery(BranchCreateFilteredQueryArgs args)
    {
        // Each filter applies only when its argument is given: Code and Name match by substring
        // and IsActive by equality. Example: Code "IST" with IsActive null keeps every branch
        // whose code contains IST, active or not.
        var query = (await Repository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(args.Code), x => x.Code.Contains(args.Code))
            .WhereIf(!string.IsNullOrWhiteSpace(args.Name), x => x.Name.Contains(args.Name))
            .WhereIf(args.IsActive.HasValue, x => x.IsActive == args.IsActive);
        return Result.Ok(query);
    }

    public async Task<Result<IQueryable<BranchEntity>>> GetQueryableAsync()
    {
        return Result.Ok(await Repository.GetQueryableAsync());
    }

    public async Task<Result<BranchEntity>> CreateAsync(BranchEntity entity)
    {
        // Soft-deleted branches are hidden by the default data filter, so their codes do not count
        // as taken.
        if (await Repository.AnyAsync(x => x.Code == entity.Code))
        {
            return Result.Fail<BranchEntity>(Localizer[ManagementDomainErrorCodes.AlreadyExists, "Branch", "Code: " + entity.Code]);
        }

        return Result.Ok(await Repository.InsertAsync(entity, autoSave: true));
    }

    public async Task<Result<BranchEntity>> UpdateAsync(BranchEntity entity, UpdateBranchArgs args)
    {
        // Excludes the branch itself, so keeping its own code passes. The check uses args.Code,
        // the value about to be written, before Update copies it onto the entity.
        if (await Repository.AnyAsync(x => x.Code == args.Code && x.Id != entity.Id))
        {
            return Result.Fail<BranchEntity>(Localizer[ManagementDomainErrorCodes.AlreadyExists, "Branch", "Code: " + args.Code]);
        }

        entity.Update(args);
        return Result.Ok(await Repository.UpdateAsync(entity, autoSave: true));
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        var entity = await Repository.FindAsync(id);
        if (entity == null)
        {
            return Result.Fail(Localizer[ManagementDomainErrorCodes.NotFound, "Branch", "Id: " + id]);
        }

        // The entity is soft-deletable, so this marks the row deleted rather than removing it.
        await Repository.DeleteAsync(entity, autoSave: true);
        return Result.Ok();
    }
}
