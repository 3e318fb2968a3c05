namespace Melteria.Management.EventArgs;

/// <summary>An insurer user or its provider changed: what other services need to admit the user.</summary>
public class InsurerUserChangedEto
{
    public Guid? TenantId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public Guid ProviderId { get; set; }
    public string ProviderName { get; set; }
    public bool IsActive { get; set; }
    public bool ProviderIsActive { get; set; }
    public bool ProviderAutoRenewal { get; set; }
    public DateTime ProviderContractExpireDate { get; set; }
}
