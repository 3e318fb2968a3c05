/*
 * Extension methods that copy platform user data between DTOs, domain argument objects and
 * PlatformUserEntity. Each maps fields one to one, except the two branch role mappings.
 * ToPlatformUserDto turns each branch role value object into a DTO with
 * ToPlatformUserBranchRoleDto. ToPlatformUserBranchRolesListDto folds the rows into one entry per
 * branch.
 */
using Melteria.Management.Args.PlatformArgs;
using Melteria.Management.Platform;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Melteria.Management.PlatformUser
{
    public static class PlatformUserMapper
    {
        /// <summary>
        /// The caller supplies the entity Id, and UserId is copied from the input.
        /// </summary>
        public static CreatePlatformUserArgs ToCreatePlatformUserArgs(this CreatePlatformUserDto input,Guid id ) => new ()
        { Id = id,Name = input.Name,
            UserId=input.UserId, 
            UserName = input.UserName,
            IdentityNumber = input.IdentityNumber,
            PhoneNumber = input.PhoneNumber,
            Email = input.Email,
            IsActive = input.IsActive,
            LockoutEnabled = input.LockoutEnabled,
            SurName = input.SurName,
            Password = input.Password
        };
        
        /// <summary>
        /// Positional constructor, so the argument order must match PlatformUserDto's parameter
        /// order. UserBranchRoles is mapped one row at a time, with no grouping.
        /// </summary>
        public static PlatformUserDto ToPlatformUserDto(this PlatformUserEntity input) => new (
                    input.Id,
                    input.UserId,
                    input.UserName,
                    input.Email,
                    input.IsActive,
                    input.Name,
                    input.PhoneNumber,
                    input.IdentityNumber,
                    input.LockoutEnabled,
                    input.CreationTime,
                    input.LastLoginDate,
                    input.UserBranchRoles.Select(x=>x.ToPlatformUserBranchRoleDto()).ToList()
                );
        public static PlatformUserCreateFilteredQueryArgs ToPlatformUserCreateFilteredQueryArgs(this PlatformUserGetListDto input) => new()
        {
            Email = input.Email,
            Ids = input.Ids,
            UserIds = input.UserIds,
            IsActive = input.IsActive,
            IdentityNumber = input.IdentityNumber,
            Name = input.Name,
            PhoneNumber = input.PhoneNumber,
            UserName = input.UserName,
            RoleIds = input.RoleIds,
            BranchIds = input.BranchIds
        };

        public static UpdatePlatformUserDto ToUpdatePlatformUserDto(this PlatformUserEntity input) => new()
        {
            Id=input.Id,
            UserId=input.UserId,
            UserName=input.UserName,
            Email=input.Email,
            IsActive=input.IsActive,
            LockoutEnabled=input.LockoutEnabled,
            IdentityNumber=input.IdentityNumber,
            Name=input.Name,
            PhoneNumber=input.PhoneNumber,
            SurName=input.SurName
        };

        public static PlatformUserBranchRoleDto ToPlatformUserBranchRoleDto(this PlatformUserBranchRoleValueObject input) => new(
            input.BranchId,
            input.PlatformUserId,
            input.UserId,
            input.RoleId,
            input.RoleName,
            input.BranchName);
        
        /// <summary>
        /// Groups rows by BranchName. BranchId and Active are taken from the first row of each
        /// group, and the role names are gathered in row order. For example, the rows (A, admin),
        /// (A, viewer) and (B, admin) give two entries: A with [admin, viewer] and B with [admin].
        /// </summary>
        public static List<PlatformUserBranchRolesDto> ToPlatformUserBranchRolesListDto(this IReadOnlyCollection<PlatformUserBranchRoleValueObject> input) =>
            input.GroupBy(x=>x.BranchName)
                .Select(x=>new PlatformUserBranchRolesDto(
                    x.First().BranchId,
                x.Key,
                x.Select(b=>b.RoleName).ToList(),
                x.First().Active))
                .ToList();
        
        
    }
}
