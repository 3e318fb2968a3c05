/*
 * Tenant-scoped, audited record of an insurer user, tying an identity user to a provider and
 * keeping a copy of the provider name. It is built through Create, which trims text and starts the
 * user active. Afterwards it changes only through narrow setters for the provider name, the
 * profile and the active state.
 */
using Melteria.Management.Args.InsurerUser;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.InsurerUser;

/// <summary>A user of an insurance provider, bound to an identity user in the "Insurer" role.</summary>
public class InsurerUserEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for the ORM to materialize rows.
    /// </summary>
    protected InsurerUserEntity() { }

    private InsurerUserEntity(Guid id) : base(id) { }

    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid IdentityUserId { get; protected set; }
    public virtual Guid ProviderId { get; protected set; }
    public virtual string ProviderName { get; protected set; }
    public virtual string UserName { get; protected set; }
    public virtual string Name { get; protected set; }
    public virtual string? Email { get; protected set; }
    public virtual bool IsActive { get; protected set; }

    /// <summary>A new insurer user is active.</summary>
    public static InsurerUserEntity Create(CreateInsurerUserArgs args)
    {
        return new InsurerUserEntity(args.Id)
        {
            TenantId = args.TenantId,
            IdentityUserId = args.IdentityUserId,
            ProviderId = args.ProviderId,
            ProviderName = args.ProviderName,
            UserName = args.UserName?.Trim(),
            Name = args.Name?.Trim(),
            Email = string.IsNullOrWhiteSpace(args.Email) ? null : args.Email.Trim(),
            IsActive = true
        };
    }

    /// <summary>
    /// Stores the value as given, without the trimming applied to the profile fields.
    /// </summary>
    public void SetProviderName(string providerName)
    {
        ProviderName = providerName;
    }

    /// <summary>Sets the name; the e-mail changes only when one is given.</summary>
    public void UpdateProfile(string name, string email)
    {
        // A null name clears the stored name; unlike the e-mail, the name is written on every
        // call.
        Name = name?.Trim();
        if (!string.IsNullOrWhiteSpace(email))
        {
            Email = email.Trim();
        }
    }

    public void Activate()
    {
        IsActive = true;
    }

    public void Deactivate()
    {
        IsActive = false;
    }
}
