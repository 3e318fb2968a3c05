/*
 * Keeps platform users in step with identity users. Create, update, delete and activation first
 * change the identity user, through the identity app service or the user manager. They then change
 * the PlatformUserEntity linked to it by UserId, through IPlatformUserManager. Create, update and
 * delete then publish a distributed event that carries the new values, the acting user and the
 * tenant. Manager calls return FluentResults results whose Value is read straight away. Some
 * outcomes come back as failed ResultDto values, while duplicate usernames or emails raise
 * UserFriendlyException. Phone numbers on create and update must first pass a regex held in
 * settings.
 */
using FluentResults;
using Melteria.Management.Args.PlatformArgs;
using Melteria.Management.Localization;
using Melteria.Management.Permissions;
using Melteria.Management.Platform;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Integration;
using Volo.Abp.Settings;

namespace Melteria.Management.PlatformUser
{
    public class PlatformUserAppService : Volo.Abp.Application.Services.ApplicationService, IPlatformUserAppService
    {

        private IIdentityUserIntegrationService IdentityUserLookupAppService;
        private IStringLocalizer<ManagementResource> Localizer;
        private readonly IPlatformUserManager PlatformUserManager;
        private readonly IDistributedEventBus DistributedEventBus;
        private readonly ILocalEventBus LocalEventBus;
        private readonly IIdentityUserAppService IdentityUserAppService;
        private readonly IIdentityRoleAppService IdentityRoleAppService;
        /// <summary>
        /// Used only by ToggleUserActivationAsync, which changes IsActive on the identity user
        /// entity itself instead of going through the identity app service.
        /// </summary>
        private readonly IdentityUserManager IdentityUserManager;
        private readonly ISettingProvider SettingProvider;   
        #region Constructor
        public PlatformUserAppService(
            IIdentityUserIntegrationService identityUserLookupAppService,
            IStringLocalizer<ManagementResource> localizer, 
            IPlatformUserManager platformUserManager,
            IDistributedEventBus distributedEventBus,
            ILocalEventBus localEventBus,
            IIdentityUserAppService identityUserAppService,
            IIdentityRoleAppService identityRoleAppService,
            IdentityUserManager identityUserManager,
            ISettingProvider settingProvider)
        {
            IdentityUserLookupAppService = identityUserLookupAppService;

            Localizer = localizer;
            PlatformUserManager = platformUserManager;
            DistributedEventBus = distributedEventBus;
            LocalEventBus = localEventBus;
            IdentityUserAppService = identityUserAppService;
            IdentityRoleAppService = identityRoleAppService;
            IdentityUserManager = identityUserManager;
            SettingProvider = settingProvider;
        }
        #endregion

        /// <summary>
        /// The order of steps is phone check, duplicate checks, role lookup or creation, identity
        /// user, platform entity, save, event. Each check stops the call before anything is
        /// written. A bad phone number comes back as a failed result, while a taken username or
        /// email throws.
        /// </summary>
        public async Task<ResultDto<PlatformUserDto>> CreatePlatformUserAsync(CreatePlatformUserDto input)
        {
            if (await MobileNumberValidationAsync(input.PhoneNumber) == false)            
                return FluentResults.Result.Fail<PlatformUserDto>(Localizer["PlatformUsers:NorValidPhoneNumber"]).ToResultDto<PlatformUserDto>();
            var userbyusername = await IdentityUserAppService.FindByUsernameAsync(input.UserName);
            if (userbyusername != null)
                throw new UserFriendlyException(Localizer[ManagementDomainErrorCodes.AlreadyExists, "User", "Username: " + input.UserName], ManagementDomainErrorCodes.AlreadyExists, logLevel: LogLevel.Warning);

            var userbyemail = await IdentityUserAppService.FindByEmailAsync(input.Email);
            if (userbyemail != null)
                throw new UserFriendlyException(Localizer[ManagementDomainErrorCodes.AlreadyExists, "User", "Email: " + input.Email], ManagementDomainErrorCodes.AlreadyExists, logLevel: LogLevel.Warning);

            // The filter can return other roles whose names merely contain the text, so the exact
            // name is checked before reuse.
            var roles = await IdentityRoleAppService.GetListAsync(new GetIdentityRolesInput() { Filter="platformuser"});
            string roleName;
            if (roles.Items.Any(x => x.Name == "platformuser"))
                roleName = "platformuser";
            else
            {
                // Runs only while no role named "platformuser" exists; once it is made, later
                // calls reuse it. It is public and is not given to new users by default.
                var roleResult = await IdentityRoleAppService.CreateAsync(new IdentityRoleCreateDto() { Name= "platformuser", IsDefault =false, IsPublic = true });
                roleName= roleResult.Name;
            }
            // Every new identity user gets exactly one role, the platformuser role resolved above.
            var result = await IdentityUserAppService.CreateAsync(new IdentityUserCreateDto
            {
                UserName= input.UserName,
                Name= input.Name,
                Surname=input.SurName,
                Email= input.Email,
                PhoneNumber = input.PhoneNumber,
                IsActive = input.IsActive,
                LockoutEnabled= input.LockoutEnabled,
                RoleNames= new[] { roleName },
                Password=input.Password
            });


            // Returns a failure only when the call gives back null, after the role may already
            // have been created.
            if (result == null)
                return FluentResults.Result.Fail<PlatformUserDto>("Failed to add user").ToResultDto<PlatformUserDto>();

            // The entity gets its own new Guid as Id. UserId holds the identity user's Id, and the
            // update, delete and lookup methods use that link to find the identity user again.
            var entity = PlatformUserEntity.Create(new CreatePlatformUserArgs
            {
                Id = Guid.NewGuid(),
                UserId = result.Id,
                UserName = input.UserName,
                Email = input.Email,
                LockoutEnabled = input.LockoutEnabled,
                IsActive = input.IsActive,
                Name = input.Name,
                Password = input.Password,
                PhoneNumber = input.PhoneNumber,
                SurName = input.SurName,
                IdentityNumber = input.IdentityNumber
            });

            entity = (await PlatformUserManager.CreateAsync(entity)).Value;           
            // Flushes the current unit of work, so the new entity is written before the create
            // event is published.
            await UnitOfWorkManager.Current.SaveChangesAsync();

            // The payload is built from the input plus the identity user's Id, not from the saved
            // entity.
            await DistributedEventBus.PublishAsync(new shared.PlatformUsers.SendCreatePlatformUser
            {
                UserName = input.UserName,
                UserId = result.Id,
                Email = input.Email,
                IsActive = input.IsActive,
                IdentityNumber = input.IdentityNumber,
                PhoneNumber = input.PhoneNumber,
                LockoutEnabled = input.LockoutEnabled,
                Name = input.Name,
                SurName = input.SurName,
                CurrentUserId= CurrentUser?.Id,
                CurrentUserName= CurrentUser?.UserName,
                TenantId=CurrentTenant.Id
            });

            return FluentResults.Result.Ok(entity.ToPlatformUserDto()).ToResultDto<PlatformUserDto>();
        }

        /// <summary>
        /// The filter arguments come from the input through the mapper, and the manager builds the
        /// query from them.
        /// </summary>
        public async Task<ResultDto<PagedResultDto<PlatformUserDto>>> GetListAsync(PlatformUserGetListDto input)
        {            
            var filteredQuery = (await PlatformUserManager.CreateFilteredQuery(input.ToPlatformUserCreateFilteredQueryArgs())).Value;
            // The count is taken before sorting and paging, so TotalCount is the whole filtered
            // count. For example, 45 matches with SkipCount 20 and MaxResultCount 10 give items 21
            // to 30 and TotalCount 45.
            var totalCount = await AsyncExecuter.CountAsync(filteredQuery);
            filteredQuery = filteredQuery.ApplySorting(input.Sorting);
            filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);
            var entityList = await AsyncExecuter.ToListAsync(filteredQuery);
            var paginationResult = new PagedResultDto<PlatformUserDto>
            {
                Items = entityList.Select(x => x.ToPlatformUserDto()).ToList(),
                TotalCount = totalCount
            };
            return FluentResults.Result.Ok(paginationResult).ToResultDto<PagedResultDto<PlatformUserDto>>();
        }

        /// <summary>
        /// Returns the entity's editable fields for the given platform user Id, mapped by
        /// ToUpdatePlatformUserDto.
        /// </summary>
        public async Task<ResultDto<UpdatePlatformUserDto>> GetUpdatePlatformUserAsync(Guid id)
        {
            return FluentResults.Result.Ok((await PlatformUserManager.GetAsync(id)).Value.ToUpdatePlatformUserDto()).ToResultDto<UpdatePlatformUserDto>();
        }

        /// <summary>
        /// The Id is the platform user Id, and the identity user is reached through its UserId.
        /// </summary>
        public async Task<ResultDto<PlatformUserDto>> ToggleUserActivationAsync(Guid id, bool isActive)
        {
            var platformUser = (await PlatformUserManager.GetAsync(id)).Value;
            var entityAbp = await IdentityUserManager.GetByIdAsync(platformUser.UserId);
            entityAbp.SetIsActive(isActive);
            var resultAbp = await IdentityUserManager.UpdateAsync(entityAbp);

            // When the identity update fails, the platform entity is left as it was, and the
            // failure text carries the IdentityResult's string.
            if (!resultAbp.Succeeded)
                return FluentResults.Result.Fail<PlatformUserDto>("User Activation Status Update Falied:" + resultAbp.ToString()).ToResultDto<PlatformUserDto>();
            platformUser = (await PlatformUserManager.ToggleUserActivationAsync(platformUser, isActive)).Value;
            return FluentResults.Result.Ok(platformUser.ToPlatformUserDto()).ToResultDto<PlatformUserDto>();
        }

        /// <summary>
        /// Follows the same order as create: phone check, duplicate checks, identity update, entity
        /// update through the manager, then an event. The Id here is the platform user Id, not the
        /// identity user Id.
        /// </summary>
        public async Task<ResultDto<PlatformUserDto>> UpdatePlatformUserAsync(Guid id, UpdatePlatformUserDto input)
        {
            if (await MobileNumberValidationAsync(input.PhoneNumber) == false)
                return FluentResults.Result.Fail<PlatformUserDto>(Localizer["PlatformUsers:NorValidPhoneNumber"]).ToResultDto<PlatformUserDto>();
            var entity = (await PlatformUserManager.GetAsync(id)).Value;       
            var user = await IdentityUserAppService.GetAsync(entity.UserId);
            if (user == null)
                throw new UserFriendlyException(Localizer[ManagementDomainErrorCodes.NotFound, "User", "Id: " + input.UserId.ToString()], ManagementDomainErrorCodes.NotFound, logLevel: LogLevel.Warning);
            var userbyemail= await IdentityUserAppService.FindByEmailAsync(input.Email);
            // A match on the user's own identity Id is allowed, so keeping the current email or
            // username passes the check.
            if (userbyemail!=null && userbyemail.Id!=entity.UserId)
                throw new UserFriendlyException(Localizer[ManagementDomainErrorCodes.AlreadyExists, "User", "Email: " + input.Email], ManagementDomainErrorCodes.AlreadyExists, logLevel: LogLevel.Warning);
            var userbyusername = await IdentityUserAppService.FindByUsernameAsync(input.UserName);
            if (userbyusername != null && userbyusername.Id != entity.UserId)
                throw new UserFriendlyException(Localizer[ManagementDomainErrorCodes.AlreadyExists, "User", "Username: " + input.UserName], ManagementDomainErrorCodes.AlreadyExists, logLevel: LogLevel.Warning);
            // Only these profile fields are sent, so the identity password and roles are not
            // changed here.
            var userResult = await IdentityUserAppService.UpdateAsync(user.Id, new IdentityUserUpdateDto
            {
                UserName = input.UserName,
                Name = input.Name,
                Surname = input.SurName,
                Email = input.Email,
                PhoneNumber = input.PhoneNumber,
                IsActive = input.IsActive,
                LockoutEnabled = input.LockoutEnabled
            });
            if (userResult == null)
                return FluentResults.Result.Fail<PlatformUserDto>("Failed to update user").ToResultDto<PlatformUserDto>();
            var args = new UpdatePlatformUserArgs
            {
                UserName = input.UserName,
                Email = input.Email,
                LockoutEnabled = input.LockoutEnabled,
                IsActive = input.IsActive,
                Name = input.Name,
                PhoneNumber = input.PhoneNumber,
                SurName = input.SurName,
                IdentityNumber = input.IdentityNumber
            };
            var updatedEntity = (await PlatformUserManager.UpdateAsync(entity,args)).Value;
            Logger.LogDebug("PlatformUser Entity with UserName: {username} Updated Successfully", input.UserName);
            // The event is filled from the entity the manager returned, so it reflects the stored
            // values after the update.
            await DistributedEventBus.PublishAsync(new shared.PlatformUsers.SendUpdatePlatformUser
            {
                Id=id,
                UserId = updatedEntity.UserId,
                Email = updatedEntity.Email,
                Password = updatedEntity.Password,
                PhoneNumber = updatedEntity.PhoneNumber,
                Name = updatedEntity.Name,
                UserName = updatedEntity.UserName,
                SurName = updatedEntity.SurName,
                IsActive = updatedEntity.IsActive,
                LockoutEnabled = updatedEntity.LockoutEnabled,
                IdentityNumber = updatedEntity.IdentityNumber,
                TenantId=CurrentTenant.Id,
                CurrentUserId = CurrentUser.Id,
                CurrentUserName = CurrentUser.UserName
            });
            Logger.LogDebug("SendUpdatePlatformUser Event Published");

            return FluentResults.Result.Ok(entity.ToPlatformUserDto()).ToResultDto<PlatformUserDto>();
        }

        /// <summary>
        /// The platform entity is deleted first. The identity user is deleted only if that
        /// succeeds.
        /// </summary>
        public async Task <ResultDto> DeletePlatformUserAsync(Guid id)
        {
            var entity=(await PlatformUserManager.GetAsync(id)).Value;
            if(entity == null)
            {
                throw new BusinessException(ManagementDomainErrorCodes.NotFound,
                    Localizer[ManagementDomainErrorCodes.NotFound, "PlatformUser", id], logLevel: LogLevel.Warning);
            }
            
            var platformUserDeleteResult = await PlatformUserManager.DeleteAsync(id);
            if (platformUserDeleteResult.IsSuccess)
            {
                await IdentityUserAppService.DeleteAsync(entity.UserId);
            }
            else
            {
                // On failure the manager's result is returned unchanged, and no identity delete or
                // event takes place.
                return platformUserDeleteResult.ToResultDto();
            }
            await DistributedEventBus.PublishAsync(new shared.PlatformUsers.SendDeletePlatformUser
            {
                Id = entity.Id,
                UserId= entity.UserId,
                CurrentUserId= CurrentUser.Id,
                CurrentUserName= CurrentUser.UserName,
                TenantId= CurrentTenant?.Id
            });
            Logger.LogDebug("SendDeletePlatformUser Event Published");

            // An empty ResultDto stands for success.
            return new ResultDto();
        }

        /// <summary>
        /// Looks up by platform user Id and returns every branch role row, grouped per branch by
        /// the mapper. TotalCount is the number of branch groups, and no paging is applied.
        /// </summary>
        public async Task<ResultDto<PagedResultDto<PlatformUserBranchRolesDto>>>
            GetPlatformUserBranchRoleDtoListAsync(Guid id)
        {
            var platformUser = (await PlatformUserManager.GetAsync(id)).Value;

            var items = platformUser.UserBranchRoles.ToPlatformUserBranchRolesListDto();
            var paginationResult = new PagedResultDto<PlatformUserBranchRolesDto>
            {
                Items = items,
                TotalCount = items.Count
            };

            return FluentResults.Result.Ok(paginationResult).ToResultDto<PagedResultDto<PlatformUserBranchRolesDto>>();
        } 
        /// <summary>
        /// Looks up by identity user Id instead of platform user Id. Only rows marked Active are
        /// grouped and returned.
        /// </summary>
        public async Task<ResultDto<PagedResultDto<PlatformUserBranchRolesDto>>>
            GetPlatformUserBranchRoleDtoListByUserIdAsync(Guid id)
        {
            
            var platformUser = (await PlatformUserManager.GetPlatformUserByUserIdAsync(id)).Value;
            if(platformUser == null)
                throw new UserFriendlyException(L[ManagementDomainErrorCodes.NotFound, "PlatformUserEntity", "UserId"], logLevel: LogLevel.Warning);

            var items = platformUser.UserBranchRoles.Where(x=>x.Active).ToList().ToPlatformUserBranchRolesListDto();
            var paginationResult = new PagedResultDto<PlatformUserBranchRolesDto>
            {
                Items = items,
                TotalCount = items.Count
            };

            return FluentResults.Result.Ok(paginationResult).ToResultDto<PagedResultDto<PlatformUserBranchRolesDto>>();
        }

        /// <summary>
        /// Returns the role names of every branch role row marked Default, with no grouping by
        /// branch. When no row is marked, the result is an empty list.
        /// </summary>
        public async Task<ResultDto<List<string>>>GetPlatformUserDefaultBranchRolesByUserIdAsync(Guid userId)
        {
            var platformUser = (await PlatformUserManager.GetPlatformUserByUserIdAsync(userId)).Value;
            if (platformUser == null)
                throw new UserFriendlyException(L[ManagementDomainErrorCodes.NotFound, "PlatformUserEntity", "UserId"], logLevel: LogLevel.Warning);

            var defaultBranchRoles = platformUser.UserBranchRoles.Where(x => x.Default).Select(x=>x.RoleName).ToList();

            return FluentResults.Result.Ok(defaultBranchRoles).ToResultDto<List<string>>();
        }
        /// <summary>
        /// Reads the Management.MobileNumberRegex setting on each call.
        /// </summary>
        private async Task<bool> MobileNumberValidationAsync(string phoneNumber)
        {
            var phoneNumberRegex = await SettingProvider.GetOrNullAsync("Management.MobileNumberRegex");
            // A missing or blank setting turns the check off, so any number is accepted.
            if (string.IsNullOrWhiteSpace(phoneNumberRegex))
                return true;
            // Regex.IsMatch also succeeds on a partial match unless the pattern is anchored. For
            // example, the pattern "^05\d{9}$" accepts "05321234567" but rejects "x05321234567".
            return Regex.IsMatch(phoneNumber, phoneNumberRegex);
        }
    }
}
