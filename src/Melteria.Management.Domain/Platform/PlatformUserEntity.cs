/*
 * Platform users are kept as an aggregate whose setters are protected, so state changes only
 * through Create, Update and SetActive. Branch roles sit in a private list exposed read-only. The
 * value object gets all its data in its constructor and exposes no way to change it afterward.
 */
using Melteria.Management.Args.PlatformArgs;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.Platform;

/// <summary>A user of the platform (staff), bound to an identity user, with the roles it holds per branch.</summary>
public class PlatformUserEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Backing list for UserBranchRoles. No method here adds to it; EF Core fills it through the
    /// field, as set in ConfigureManagement.
    /// </summary>
    private readonly List<PlatformUserBranchRoleValueObject> _userBranchRoles = new();

    /// <summary>
    /// Parameterless constructor for EF Core to materialize rows.
    /// </summary>
    protected PlatformUserEntity() { }

    /// <summary>
    /// Used by Create, so new entities always get the id given in the arguments.
    /// </summary>
    private PlatformUserEntity(Guid id) : base(id) { }

    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual string UserName { get; protected set; }
    public virtual string? Email { get; protected set; }

    /// <summary>Carried in memory from creation only; never stored (the identity user holds its hash).</summary>
    public virtual string? Password { get; protected set; }

    public virtual string? PhoneNumber { get; protected set; }
    public virtual string? Name { get; protected set; }
    public virtual string? SurName { get; protected set; }
    public virtual string? IdentityNumber { get; protected set; }
    public virtual bool IsActive { get; protected set; }
    public virtual bool LockoutEnabled { get; protected set; }
    public virtual DateTime? LastLoginDate { get; protected set; }
    public virtual IReadOnlyCollection<PlatformUserBranchRoleValueObject> UserBranchRoles => _userBranchRoles;

    /// <summary>
    /// A new platform user starts with no branch roles. The password is kept in memory from the
    /// arguments, and TenantId is not set here.
    /// </summary>
    public static PlatformUserEntity Create(CreatePlatformUserArgs args)
    {
        return new PlatformUserEntity(args.Id)
        {
            UserId = args.UserId,
            UserName = args.UserName,
            Email = args.Email,
            Password = args.Password,
            PhoneNumber = args.PhoneNumber,
            Name = args.Name,
            SurName = args.SurName,
            IdentityNumber = args.IdentityNumber,
            IsActive = args.IsActive,
            LockoutEnabled = args.LockoutEnabled
        };
    }

    /// <summary>
    /// Every listed field is overwritten, including with null. UserId, Password, TenantId and the
    /// branch roles are left as they were.
    /// </summary>
    public void Update(UpdatePlatformUserArgs args)
    {
        UserName = args.UserName;
        Email = args.Email;
        PhoneNumber = args.PhoneNumber;
        Name = args.Name;
        SurName = args.SurName;
        IdentityNumber = args.IdentityNumber;
        IsActive = args.IsActive;
        LockoutEnabled = args.LockoutEnabled;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
    }
}

/// <summary>A role that a platform user holds in a branch; owned by the platform user.</summary>
public class PlatformUserBranchRoleValueObject
{
    /// <summary>
    /// Parameterless constructor for EF Core when loading the owned rows.
    /// </summary>
    protected PlatformUserBranchRoleValueObject() { }

    /// <summary>
    /// All properties are set here. Their setters are protected, so the values stay fixed for code
    /// outside the class.
    /// </summary>
    public PlatformUserBranchRoleValueObject(Guid branchId, Guid platformUserId, Guid userId, Guid roleId, string roleName,
        string branchName, bool active, bool @default)
    {
        BranchId = branchId;
        PlatformUserId = platformUserId;
        UserId = userId;
        RoleId = roleId;
        RoleName = roleName;
        BranchName = branchName;
        Active = active;
        Default = @default;
    }

    public virtual Guid BranchId { get; protected set; }
    public virtual Guid PlatformUserId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual Guid RoleId { get; protected set; }
    public virtual string? RoleName { get; protected set; }
    public virtual string? BranchName { get; protected set; }
    public virtual bool Active { get; protected set; }
    public virtual bool Default { get; protected set; }
}
