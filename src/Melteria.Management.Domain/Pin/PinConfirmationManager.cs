/*
 * Issues and consumes short-lived confirmation tokens kept in the distributed cache, keyed by the
 * token string. IssueAsync stores the user, tenant, purpose, PIN version and expiry under a fresh
 * random token. ConsumeAsync accepts a token only while all of these still match, and then removes
 * it. A token issued under one PIN version is refused once PinManager.GetPinVersion reports
 * another.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;

namespace Melteria.Management.Pin;

/// <summary>Issues single-use confirmation tokens after a PIN verification, and consumes them.</summary>
public class PinConfirmationManager : DomainService
{
    /// <summary>
    /// Static, so it serialises consumption across every instance in this process and lets the read
    /// and the removal act as one step there; it covers this process only.
    /// </summary>
    private static readonly SemaphoreSlim ConsumeLock = new(1, 1);

    private readonly IDistributedCache<PinConfirmationToken> Cache;
    private readonly IdentityUserManager UserManager;

    public PinConfirmationManager(IDistributedCache<PinConfirmationToken> cache, IdentityUserManager userManager)
    {
        Cache = cache;
        UserManager = userManager;
    }

    public async Task<(string Token, DateTime ExpiresAt)> IssueAsync(Guid userId, Guid? tenantId, string purpose, TimeSpan lifetime, int pinVersion)
    {
        // 32 random bytes encoded as URL-safe Base64 without padding, which gives 43 characters.
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // ExpiresAt is stored in the item as well as in the cache expiry, so ConsumeAsync can
        // refuse the token even while the cache still returns it.
        var expiresAt = DateTime.UtcNow.Add(lifetime);

        await Cache.SetAsync(token, new PinConfirmationToken
        {
            UserId = userId,
            TenantId = tenantId,
            Purpose = purpose,
            PinVersion = pinVersion,
            ExpiresAt = expiresAt
        }, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = lifetime });

        return (token, expiresAt);
    }

    /// <summary>True once for a live token of that user, tenant and purpose, while the user's PIN is the one verified.</summary>
    public async Task<bool> ConsumeAsync(string token, Guid userId, Guid? tenantId, string purpose)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        await ConsumeLock.WaitAsync();
        try
        {
            var item = await Cache.GetAsync(token);
            // A token that does not match is left in the cache, so a wrong user, tenant or purpose
            // cannot use up another caller's token.
            if (item == null || item.UserId != userId || item.TenantId != tenantId || item.Purpose != purpose)
            {
                return false;
            }

            var user = await UserManager.FindByIdAsync(userId.ToString());
            // Expired tokens, unknown users and changed PIN versions are removed before the
            // refusal.
            if (item.ExpiresAt <= DateTime.UtcNow || user == null || PinManager.GetPinVersion(user) != item.PinVersion)
            {
                await Cache.RemoveAsync(token);
                return false;
            }

            // Removed before true is returned, so a second call with the same token finds nothing.
            await Cache.RemoveAsync(token);
            return true;
        }
        finally
        {
            ConsumeLock.Release();
        }
    }
}
