/*
 * Three message shapes, for creating, updating and deleting a platform user. Each carries the
 * identity user id, the acting user and the tenant, and the update and delete messages add the
 * platform user's own Id.
 */
namespace shared.PlatformUsers;

public class SendCreatePlatformUser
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
    /// <summary>
    /// Nullable, so a message may carry no acting user.
    /// </summary>
    public Guid? CurrentUserId { get; set; }
    public string CurrentUserName { get; set; }
    public Guid? TenantId { get; set; }
}

public class SendUpdatePlatformUser
{
    /// <summary>
    /// The platform user's id, as opposed to UserId, which is the identity user's.
    /// </summary>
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
    public Guid? CurrentUserId { get; set; }
    public string CurrentUserName { get; set; }
    public Guid? TenantId { get; set; }
}

public class SendDeletePlatformUser
{
    /// <summary>
    /// The platform user's id; UserId names the bound identity user.
    /// </summary>
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? CurrentUserId { get; set; }
    public string CurrentUserName { get; set; }
    public Guid? TenantId { get; set; }
}
