/*
 * Converts insurer user records into the DTO returned by the app service and into the change event
 * it publishes, filling event provider fields from the live provider when one is given.
 */
using Melteria.Management.EventArgs;
using Melteria.Masterdata.Provider;

namespace Melteria.Management.InsurerUser;

public static class InsurerUserMapper
{
    public static InsurerUserDto ToInsurerUserDto(this InsurerUserEntity source)
    {
        return new InsurerUserDto(
            source.Id,
            source.IdentityUserId,
            source.ProviderId,
            source.ProviderName,
            source.UserName,
            source.Name,
            source.Email,
            source.IsActive,
            source.CreationTime);
    }

    /// <summary>
    /// Live provider values take precedence; with a null provider the name falls back to the copy
    /// on the record, both flags become false and the expiry date gets its default value.
    /// </summary>
    public static InsurerUserChangedEto ToInsurerUserChangedEto(this InsurerUserEntity source, ProviderEntity? provider)
    {
        return new InsurerUserChangedEto
        {
            TenantId = source.TenantId,
            UserId = source.IdentityUserId,
            UserName = source.UserName,
            ProviderId = source.ProviderId,
            ProviderName = provider?.Name ?? source.ProviderName,
            IsActive = source.IsActive,
            ProviderIsActive = provider?.IsActive ?? false,
            ProviderAutoRenewal = provider?.AutoRenewal ?? false,
            ProviderContractExpireDate = provider?.ContractExpireDate ?? default
        };
    }
}
