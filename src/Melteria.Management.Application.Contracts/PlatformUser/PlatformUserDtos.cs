/*
 * Platform user shapes: a read record with its branch roles, a flat branch-role row, a per-branch
 * grouping of role names, create and update payloads, and a paged, sorted list query with optional
 * filters.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.PlatformUser;

/// <summary>
/// Id and UserId are separate ids. Each entry of UserBranchRoles is one branch-and-role pair, so a
/// user with two roles in one branch has two entries.
/// </summary>
public record PlatformUserDto(
    Guid Id,
    Guid UserId,
    string UserName,
    string Email,
    bool IsActive,
    string Name,
    string PhoneNumber,
    string IdentityNumber,
    bool LockoutEnabled,
    DateTime CreationTime,
    DateTime? LastLoginDate,
    List<PlatformUserBranchRoleDto> UserBranchRoles);

public record PlatformUserBranchRoleDto(Guid BranchId, Guid PlatformUserId, Guid UserId, Guid RoleId, string RoleName, string BranchName);

/// <summary>The roles a platform user holds in one branch.</summary>
public record PlatformUserBranchRolesDto(Guid BranchId, string BranchName, List<string> Roles, bool Active);

/// <summary>
/// Carries Password and SurName, neither of which the read record returns.
/// </summary>
public class CreatePlatformUserDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string PhoneNumber { get; set; }
    public string Name { get; set; }
    public string SurName { get; set; }
    public string IdentityNumber { get; set; }
    public bool IsActive { get; set; }
    public bool LockoutEnabled { get; set; }
}

/// <summary>
/// Has no Password, so this payload cannot change one. It repeats Id and UserId besides the id
/// passed to the update call.
/// </summary>
public class UpdatePlatformUserDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string Name { get; set; }
    public string SurName { get; set; }
    public string IdentityNumber { get; set; }
    public bool IsActive { get; set; }
    public bool LockoutEnabled { get; set; }
}

public class PlatformUserGetListDto : PagedAndSortedResultRequestDto
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string PhoneNumber { get; set; }
    public string UserName { get; set; }
    public string IdentityNumber { get; set; }
    /// <summary>
    /// Ids and UserIds filter on the two different ids that the read record carries.
    /// </summary>
    public List<Guid> Ids { get; set; }
    public List<Guid> UserIds { get; set; }
    public bool? IsActive { get; set; }
    public List<Guid> RoleIds { get; set; }
    public List<Guid> BranchIds { get; set; }
}
