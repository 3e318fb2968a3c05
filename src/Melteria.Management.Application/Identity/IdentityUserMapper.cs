/*
 * Maps an identity user to a DTO that includes the ids of its roles and its ExtensionNumber extra
 * property.
 */
using System.Linq;
using Volo.Abp.Data;
using Volo.Abp.Identity;

namespace Melteria.Management.Identity
{
    public static class IdentityUserMapper
    {
        public static IdentityUserWithRolesDto ToIdentityUserWithRolesDto(this IdentityUser source)
        {
            // The user's Roles collection must be loaded before this runs, or the role id list
            // comes out short. ExtensionNumber is read from the extra properties and is null when
            // the user has none.
            return new IdentityUserWithRolesDto(
                source.Id,
                source.TenantId,
                source.UserName,
                source.Name,
                source.Surname,
                source.Email,
                source.EmailConfirmed,
                source.PhoneNumber,
                source.PhoneNumberConfirmed,
                source.IsActive,
                source.LockoutEnabled,
                source.AccessFailedCount,
                source.Roles.Select(x => x.RoleId).ToList(),
                source.GetProperty<string>("ExtensionNumber")
            );
        }
    }
}
