/*
 * Domain service that lists, saves and resets stored localization overrides. It switches
 * ICurrentTenant so the repository's tenant filter reaches either the host's rows or the current
 * tenant's. Listing concatenates host rows and tenant rows without merging keys. Save and reset
 * first look up the single row of resource, culture and key in the chosen scope, and tenant scope
 * is refused when there is no current tenant. Writes save at once; nothing here clears the cache
 * kept by DbLocalizationResourceContributor.
 */
using FluentResults;
using Melteria.Management.Args.LocalizationText;
using Melteria.Management.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using LocalizationTextEntity = Melteria.Management.Domain.LocalizationText.LocalizationText;

namespace Melteria.Management.LocalizationText;

public class LocalizationTextManager : DomainService, ILocalizationTextManager
{
    private readonly IRepository<LocalizationTextEntity, Guid> Repository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly IGuidGenerator GuidGenerator;
    private readonly IStringLocalizer<ManagementResource> Localizer;

    public LocalizationTextManager(
        IRepository<LocalizationTextEntity, Guid> repository,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator,
        IStringLocalizer<ManagementResource> localizer)
    {
        Repository = repository;
        CurrentTenant = currentTenant;
        GuidGenerator = guidGenerator;
        Localizer = localizer;
    }

    public async Task<Result<List<LocalizationTextEntity>>> GetListAsync(LocalizationTextCreateFilteredQueryArgs args)
    {
        List<LocalizationTextEntity> rows;
        // Reads the host rows first, with the filter set to the host.
        using (CurrentTenant.Change(null))
        {
            rows = await FilterAsync(args.ResourceName, args.CultureName);
        }

        // On the host side there is no current tenant, and a second query would repeat the host
        // rows, so it is skipped. Example: a tenant with a host "Title" row and its own "Title"
        // row gets both in the list, host first.
        if (CurrentTenant.IsAvailable)
        {
            rows.AddRange(await FilterAsync(args.ResourceName, args.CultureName));
        }

        return Result.Ok(rows);
    }

    public async Task<Result<LocalizationTextEntity>> SaveAsync(SaveLocalizationTextArgs args)
    {
        // Without this check, Tenant scope with no current tenant would resolve tenantId to null
        // and write a host row.
        if (args.Scope == LocalizationTextScope.Tenant && !CurrentTenant.IsAvailable)
        {
            return Result.Fail<LocalizationTextEntity>(Localizer["Management:LocalizationText:TenantRequired"]);
        }

        // Host scope clears the tenant, so the lookup and any new row both belong to the host;
        // Tenant scope keeps the current id.
        var tenantId = args.Scope == LocalizationTextScope.Host ? null : CurrentTenant.Id;
        using (CurrentTenant.Change(tenantId))
        {
            // Runs inside Change, so the filter limits the lookup to this scope's row; a host row
            // never matches a tenant save.
            var entity = await FindAsync(args.ResourceName, args.CultureName, args.Key);
            if (entity == null)
            {
                // The tenant id is passed explicitly and matches the scope switched to above.
                entity = new LocalizationTextEntity(GuidGenerator.Create(), tenantId, args.ResourceName, args.CultureName, args.Key, args.Value);
                await Repository.InsertAsync(entity, autoSave: true);
            }
            else
            {
                // Only the value changes, because resource, culture and key identify the row.
                entity.SetValue(args.Value);
                await Repository.UpdateAsync(entity, autoSave: true);
            }

            return Result.Ok(entity);
        }
    }

    public async Task<Result> ResetAsync(ResetLocalizationTextArgs args)
    {
        if (args.Scope == LocalizationTextScope.Tenant && !CurrentTenant.IsAvailable)
        {
            return Result.Fail(Localizer["Management:LocalizationText:TenantRequired"]);
        }

        // Chooses the scope the same way as SaveAsync.
        using (CurrentTenant.Change(args.Scope == LocalizationTextScope.Host ? null : CurrentTenant.Id))
        {
            var entity = await FindAsync(args.ResourceName, args.CultureName, args.Key);
            // A missing row is not an error, so resetting twice succeeds.
            if (entity != null)
            {
                // LocalizationText has no soft delete, so this removes the row.
                await Repository.DeleteAsync(entity, autoSave: true);
            }

            return Result.Ok();
        }
    }

    /// <summary>The rows of the current tenant (the host's inside Change(null)), as the tenant filter shows them.</summary>
    private async Task<List<LocalizationTextEntity>> FilterAsync(string resourceName, string cultureName)
    {
        // A blank resource name lists every resource, while the culture always has to match
        // exactly.
        return await (await Repository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(resourceName), x => x.ResourceName == resourceName)
            .Where(x => x.CultureName == cultureName)
            .ToListAsync();
    }

    private async Task<LocalizationTextEntity> FindAsync(string resourceName, string cultureName, string key)
    {
        // Matches resource, culture and key exactly, within whatever scope the caller has switched
        // to.
        return await (await Repository.GetQueryableAsync())
            .FirstOrDefaultAsync(x => x.ResourceName == resourceName && x.CultureName == cultureName && x.Key == key);
    }
}
