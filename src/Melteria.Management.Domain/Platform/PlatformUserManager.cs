/*
 * Repository calls on platform users are wrapped in FluentResults values. Every method returns Ok
 * except DeleteAsync, which fails with a localized not-found message when the id is unknown.
 * Writes pass autoSave: true, so each change is saved before the method returns.
 */
using FluentResults;
using Melteria.Management.Args.PlatformArgs;
using Melteria.Management.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Management.Platform;

public class PlatformUserManager : DomainService, IPlatformUserManager
{
    private readonly IRepository<PlatformUserEntity, Guid> Repository;
    private readonly IStringLocalizer<ManagementResource> Localizer;

    public PlatformUserManager(IRepository<PlatformUserEntity, Guid> repository, IStringLocalizer<ManagementResource> localizer)
    {
        Repository = repository;
        Localizer = localizer;
    }

    public async Task<Result<PlatformUserEntity>> CreateAsync(PlatformUserEntity entity)
    {
        // autoSave makes the insert reach the database here instead of at the end of the unit of
        // work.
        return Result.Ok(await Repository.InsertAsync(entity, autoSave: true));
    }

    public async Task<Result<IQueryable<PlatformUserEntity>>> CreateFilteredQuery(PlatformUserCreateFilteredQueryArgs args)
    {
        // Each filter applies only when its argument is given. Text filters match substrings, and
        // list filters apply only when the list is non-empty, so an empty list means no filter.
        // All active filters must hold together. The role and branch filters are checked
        // separately against any branch role: a user with role R in branch A and another role in
        // branch B matches RoleIds [R] with BranchIds [B].
        var query = (await Repository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(args.Email), x => x.Email.Contains(args.Email))
            .WhereIf(!string.IsNullOrWhiteSpace(args.Name), x => x.Name.Contains(args.Name))
            .WhereIf(!string.IsNullOrWhiteSpace(args.PhoneNumber), x => x.PhoneNumber.Contains(args.PhoneNumber))
            .WhereIf(!string.IsNullOrWhiteSpace(args.UserName), x => x.UserName.Contains(args.UserName))
            .WhereIf(!string.IsNullOrWhiteSpace(args.IdentityNumber), x => x.IdentityNumber.Contains(args.IdentityNumber))
            .WhereIf(args.Ids is { Count: > 0 }, x => args.Ids.Contains(x.Id))
            .WhereIf(args.UserIds is { Count: > 0 }, x => args.UserIds.Contains(x.UserId))
            .WhereIf(args.IsActive.HasValue, x => x.IsActive == args.IsActive)
            .WhereIf(args.RoleIds is { Count: > 0 }, x => x.UserBranchRoles.Any(r => args.RoleIds.Contains(r.RoleId)))
            .WhereIf(args.BranchIds is { Count: > 0 }, x => x.UserBranchRoles.Any(r => args.BranchIds.Contains(r.BranchId)));
        // The query is not run here; the caller enumerates it.
        return Result.Ok(query);
    }

    public async Task<Result<PlatformUserEntity>> GetAsync(Guid id)
    {
        // FindAsync gives null instead of throwing for an unknown id, so the result is still Ok.
        return Result.Ok(await Repository.FindAsync(id));
    }

    public async Task<Result<PlatformUserEntity>> GetPlatformUserByUserIdAsync(Guid userId)
    {
        // The first platform user bound to that identity user; the UserId column is indexed in
        // ConfigureManagement.
        return Result.Ok(await (await Repository.GetQueryableAsync()).FirstOrDefaultAsync(x => x.UserId == userId));
    }

    public async Task<Result<PlatformUserEntity>> UpdateAsync(PlatformUserEntity entity, UpdatePlatformUserArgs args)
    {
        // The entity is changed before the update, so the saved row holds the new values.
        entity.Update(args);
        return Result.Ok(await Repository.UpdateAsync(entity, autoSave: true));
    }

    public async Task<Result<PlatformUserEntity>> ToggleUserActivationAsync(PlatformUserEntity entity, bool isActive)
    {
        entity.SetActive(isActive);
        return Result.Ok(await Repository.UpdateAsync(entity, autoSave: true));
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        var entity = await Repository.FindAsync(id);
        if (entity == null)
        {
            // The localized NotFound text is formatted with the entity name and the id, and
            // becomes the failed result's error message.
            return Result.Fail(Localizer[ManagementDomainErrorCodes.NotFound, "PlatformUser", "Id: " + id]);
        }

        await Repository.DeleteAsync(entity, autoSave: true);
        return Result.Ok();
    }
}
