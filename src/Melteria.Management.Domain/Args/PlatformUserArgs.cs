/*
 * Data shapes for creating, updating and filtering platform users, holding profile, contact and
 * account fields. They carry no behaviour of their own. The create shape has an Id beside a
 * UserId, while the update shape has neither. The filter takes text fields, id lists and an
 * optional active state.
 */
namespace Melteria.Management.Args.PlatformArgs;

public class CreatePlatformUserArgs
{
    public Guid Id { get; set; }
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
/// IsActive and LockoutEnabled are plain bools here, unlike the nullable IsActive of
/// UpdateBranchArgs, so every update shape holds a value for both.
/// </summary>
public class UpdatePlatformUserArgs
{
    public string UserName { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string Name { get; set; }
    public string SurName { get; set; }
    public string IdentityNumber { get; set; }
    public bool IsActive { get; set; }
    public bool LockoutEnabled { get; set; }
}

public class PlatformUserCreateFilteredQueryArgs
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string PhoneNumber { get; set; }
    public string UserName { get; set; }
    public string IdentityNumber { get; set; }
    public List<Guid> Ids { get; set; }
    public List<Guid> UserIds { get; set; }
    public bool? IsActive { get; set; }
    public List<Guid> RoleIds { get; set; }
    public List<Guid> BranchIds { get; set; }
}
