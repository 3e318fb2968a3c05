/*
 * Manages insurer user accounts, each pairing an ABP identity user with a local record tied to a
 * provider, and serves get, paged list, eligible-provider lookup, create, update, activate and
 * deactivate. Create and activation require the provider to exist, be active and use credit
 * payment. The identity user is written first through the user manager, then the local record is
 * saved, and for create and active-state changes a change event is published on the distributed
 * bus. Identity failures become user-friendly exceptions through EnsureSucceeded, while not-found
 * and ineligible cases come back as failed results.
 */
using Melteria.Management.Args.InsurerUser;
using Melteria.Management.EventArgs;
using Melteria.Management.Localization;
using Melteria.Management.PagedResultToSelectTwo;
using Melteria.Masterdata.Enums;
using Melteria.Masterdata.Provider;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using FluentResults;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Linq;

namespace Melteria.Management.InsurerUser;

public class InsurerUserAppService : ApplicationService, IInsurerUserAppService
{
    private readonly IRepository<InsurerUserEntity, Guid> Repository;
    private readonly IRepository<ProviderEntity, Guid> ProviderRepository;
    private readonly IdentityUserManager UserManager;
    private readonly IdentityRoleManager RoleManager;
    private readonly IDistributedEventBus DistributedEventBus;
    private readonly IStringLocalizer<ManagementResource> Localizer;

    public InsurerUserAppService(
        IRepository<InsurerUserEntity, Guid> repository,
        IRepository<ProviderEntity, Guid> providerRepository,
        IdentityUserManager userManager,
        IdentityRoleManager roleManager,
        IDistributedEventBus distributedEventBus,
        IStringLocalizer<ManagementResource> localizer)
    {
        Repository = repository;
        ProviderRepository = providerRepository;
        UserManager = userManager;
        RoleManager = roleManager;
        DistributedEventBus = distributedEventBus;
        Localizer = localizer;
    }

    public async Task<ResultDto<InsurerUserDto>> GetAsync(Guid id)
    {
        var entity = await Repository.FindAsync(id);
        if (entity == null)
        {
            return Result.Fail<InsurerUserDto>(Localizer["InsurerUser:NotFound"]).ToResultDto();
        }

        return Result.Ok(entity.ToInsurerUserDto()).ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<InsurerUserDto>>> GetListAsync(InsurerUserGetListDto input)
    {
        // A null filter stays null and a whitespace-only one becomes empty, so WhereIf skips both;
        // lowercasing both sides makes the match case-insensitive.
        var filter = input.Filter?.Trim().ToLower();
        var query = await Repository.GetQueryableAsync();
        query = query
            .WhereIf(input.ProviderId.HasValue, x => x.ProviderId == input.ProviderId)
            .WhereIf(input.IsActive.HasValue, x => x.IsActive == input.IsActive)
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.UserName.ToLower().Contains(filter!) || x.Name.ToLower().Contains(filter!));

        // The count is taken before ordering and paging, so it covers every filtered row and not
        // just the returned page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Ordering by provider name and then user name keeps pages consistent; for example,
        // SkipCount 20 and MaxResultCount 10 return rows 21 to 30.
        query = query.OrderBy(x => x.ProviderName).ThenBy(x => x.UserName).PageBy(input.SkipCount, input.MaxResultCount);
        var entities = await AsyncExecuter.ToListAsync(query);

        return Result.Ok(
            new PagedResultDto<InsurerUserDto>(
                totalCount,
                entities.Select(x => x.ToInsurerUserDto()).ToList()))
            .ToResultDto();
    }

    /// <summary>
    /// Applies the same eligibility rule used by CreateAsync and SetActiveAsync (active and Credit
    /// payment) and returns the providers sorted by name as id/text pairs.
    /// </summary>
    public async Task<ResultDto<List<SelectTwoDto<Guid>>>> GetEligibleProvidersAsync()
    {
        var query = await ProviderRepository.GetQueryableAsync();
        var providers = await AsyncExecuter.ToListAsync(query
            .Where(x => x.IsActive && x.PaymentType == PaymentTypeEnum.Credit)
            .OrderBy(x => x.Name)
            .Select(x => new SelectTwoDto<Guid>(x.Id)
            {
                Text = x.Name
            }));

        return Result.Ok(providers).ToResultDto();
    }

    public async Task<ResultDto<InsurerUserDto>> CreateAsync(CreateInsurerUserDto input)
    {
        var provider = await ProviderRepository.FindAsync(input.ProviderId);
        if (provider == null || !provider.IsActive || provider.PaymentType != PaymentTypeEnum.Credit)
        {
            return Result.Fail<InsurerUserDto>(Localizer["InsurerUser:ProviderNotEligible"]).ToResultDto();
        }

        // The role has to exist before AddToRoleAsync below can assign it, so it is created for
        // the current tenant if missing.
        await EnsureInsurerRoleAsync();

        var userName = input.UserName.Trim();
        var email = string.IsNullOrWhiteSpace(input.Email) ? $"{userName}@local.local" : input.Email.Trim();
        var identityUser = new IdentityUser(GuidGenerator.Create(), userName, email, CurrentTenant.Id)
        {
            Name = input.Name.Trim(),
            Surname = string.Empty
        };
        identityUser.SetIsActive(isActive: true);
        identityUser.SetPhoneNumber(string.Empty, confirmed: false);

        // The user must be created before lockout and role can be set on it, and any failing step
        // throws and stops the remaining ones.
        EnsureSucceeded(await UserManager.CreateAsync(identityUser, input.Password));
        EnsureSucceeded(await UserManager.SetLockoutEnabledAsync(identityUser, isEnabled: true));
        EnsureSucceeded(await UserManager.AddToRoleAsync(identityUser, "Insurer"));

        // Copying the provider name onto the record lets the list sort and show it without reading
        // providers.
        var entity = InsurerUserEntity.Create(new CreateInsurerUserArgs
        {
            Id = GuidGenerator.Create(),
            TenantId = CurrentTenant.Id,
            IdentityUserId = identityUser.Id,
            ProviderId = provider.Id,
            ProviderName = provider.Name,
            UserName = userName,
            Name = input.Name,
            Email = input.Email
        });

        // autoSave persists the record before the change event is published.
        await Repository.InsertAsync(entity, autoSave: true);
        await PublishChangedAsync(entity, provider);

        return Result.Ok(entity.ToInsurerUserDto()).ToResultDto();
    }

    public async Task<ResultDto<InsurerUserDto>> UpdateAsync(Guid id, UpdateInsurerUserDto input)
    {
        var entity = await Repository.FindAsync(id);
        if (entity == null)
        {
            return Result.Fail<InsurerUserDto>(Localizer["InsurerUser:NotFound"]).ToResultDto();
        }

        var identityUser = await UserManager.GetByIdAsync(entity.IdentityUserId);
        identityUser.Name = input.Name.Trim();
        // A blank email leaves the identity email unchanged, but input.Email is still passed to
        // UpdateProfile.
        if (!string.IsNullOrWhiteSpace(input.Email))
        {
            EnsureSucceeded(await UserManager.SetEmailAsync(identityUser, input.Email.Trim()));
        }

        EnsureSucceeded(await UserManager.UpdateAsync(identityUser));

        // The change goes through a reset token so the old password is not needed, and the
        // security stamp update makes existing sign-ins fail their next validation.
        if (!string.IsNullOrWhiteSpace(input.Password))
        {
            var token = await UserManager.GeneratePasswordResetTokenAsync(identityUser);
            EnsureSucceeded(await UserManager.ResetPasswordAsync(identityUser, token, input.Password));
            EnsureSucceeded(await UserManager.UpdateSecurityStampAsync(identityUser));
        }

        entity.UpdateProfile(input.Name, input.Email);
        await Repository.UpdateAsync(entity, autoSave: true);

        return Result.Ok(entity.ToInsurerUserDto()).ToResultDto();
    }

    public Task<ResultDto> ActivateAsync(Guid id) => SetActiveAsync(id, true);

    public Task<ResultDto> DeactivateAsync(Guid id) => SetActiveAsync(id, false);

    /// <summary>
    /// Shared by ActivateAsync and DeactivateAsync; the identity flag is changed first, and the
    /// local flag follows only if the identity updates succeed.
    /// </summary>
    private async Task<ResultDto> SetActiveAsync(Guid id, bool isActive)
    {
        var entity = await Repository.FindAsync(id);
        if (entity == null)
        {
            return Result.Fail(Localizer["InsurerUser:NotFound"]).ToResultDto();
        }

        var provider = await ProviderRepository.FindAsync(entity.ProviderId);
        // Eligibility is checked only when activating, so deactivation still proceeds with a
        // missing provider, which then reaches PublishChangedAsync as null.
        if (isActive && (provider == null || !provider.IsActive || provider.PaymentType != PaymentTypeEnum.Credit))
        {
            return Result.Fail(Localizer["InsurerUser:ProviderNotEligible"]).ToResultDto();
        }

        var identityUser = await UserManager.GetByIdAsync(entity.IdentityUserId);
        identityUser.SetIsActive(isActive);
        EnsureSucceeded(await UserManager.UpdateAsync(identityUser));
        // Refreshing the stamp makes existing sign-ins re-check the new active state.
        EnsureSucceeded(await UserManager.UpdateSecurityStampAsync(identityUser));

        if (isActive)
        {
            entity.Activate();
        }
        else
        {
            entity.Deactivate();
        }
        await Repository.UpdateAsync(entity, autoSave: true);
        await PublishChangedAsync(entity, provider);

        return Result.Ok().ToResultDto();
    }

    private async Task EnsureInsurerRoleAsync()
    {
        var role = await RoleManager.FindByNameAsync("Insurer");
        if (role == null)
        {
            await RoleManager.CreateAsync(new IdentityRole(GuidGenerator.Create(), "Insurer", CurrentTenant.Id));
        }
    }

    /// <summary>
    /// The provider can be null here because deactivation does not require it to exist.
    /// </summary>
    private Task PublishChangedAsync(InsurerUserEntity entity, ProviderEntity? provider)
    {
        return DistributedEventBus.PublishAsync(entity.ToInsurerUserChangedEto(provider));
    }

    /// <summary>
    /// Joins every identity error description with spaces into one message and throws, so the
    /// caller gets an exception rather than a failed ResultDto.
    /// </summary>
    private static void EnsureSucceeded(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            throw new Volo.Abp.UserFriendlyException(string.Join(" ", result.Errors.Select(e => e.Description)));
        }
    }
}
