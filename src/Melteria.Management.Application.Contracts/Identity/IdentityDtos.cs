/*
 * Identity user shapes: a user record with its role ids and extension number, and a paged, sorted
 * list query filtered by phone, email, user name or roles.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.Identity;

public record IdentityUserWithRolesDto(
    Guid Id,
    Guid? TenantId,
    string UserName,
    string Name,
    string Surname,
    string Email,
    bool EmailConfirmed,
    string PhoneNumber,
    bool PhoneNumberConfirmed,
    bool IsActive,
    bool LockoutEnabled,
    int AccessFailedCount,
    List<Guid> Roles,
    string ExtensionNumber);

public class IdentityUserGetListDto : PagedAndSortedResultRequestDto
{
    public string PhoneNumber { get; set; }
    public string Email { get; set; }
    public string UserName { get; set; }

    /// <summary>Role ids: users holding any of them.</summary>
    public List<Guid> Roles { get; set; }
}
