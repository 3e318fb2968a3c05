/*
 * A user's PIN state is read and changed only through the identity user's extra properties, and
 * every write goes through SaveAsync, which persists via the identity user manager. GetStatusAsync
 * only reads. VerifyAsync checks in a fixed order: PIN presence, then lockout, then the hash. It
 * counts failures, and clears the count or upgrades the hash on success. ResetAsync clears the
 * hash and counter and raises the version. Settings are read from ISettingProvider on each call
 * rather than cached, so a changed limit or lifetime applies to the next call.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Volo.Abp.Settings;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Melteria.Management.Pin;

/// <summary>
/// A user's PIN, kept on the user's extra properties: <c>PinHash</c> (hashed like a password), <c>PinFailedAttempts</c>
/// and <c>PinVersion</c> (raised by every reset). Failed verifications count up to the setting
/// <c>Management.Pin.MaxFailedAttempts</c>, where the user is locked out until the PIN is reset.
/// </summary>
public class PinManager : DomainService
{
    public const string PinHashProperty = "PinHash";
    public const string PinFailedAttemptsProperty = "PinFailedAttempts";
    public const string PinVersionProperty = "PinVersion";

    private readonly IdentityUserManager UserManager;
    private readonly IPasswordHasher<IdentityUser> PasswordHasher;
    private readonly ISettingProvider SettingProvider;
    private readonly ILogger<PinManager> Logger;

    public PinManager(
        IdentityUserManager userManager,
        IPasswordHasher<IdentityUser> passwordHasher,
        ISettingProvider settingProvider,
        ILogger<PinManager> logger)
    {
        UserManager = userManager;
        PasswordHasher = passwordHasher;
        SettingProvider = settingProvider;
        Logger = logger;
    }

    /// <summary>
    /// A missing user counts as zero failures and no PIN, so with the default limit of 5 it reports
    /// not locked out and 5 remaining attempts. Lockout is reported from the counter alone, even
    /// when no PIN is set.
    /// </summary>
    public async Task<PinStatus> GetStatusAsync(Guid userId)
    {
        var user = await UserManager.FindByIdAsync(userId.ToString());
        var maxFailedAttempts = await GetMaxFailedAttemptsAsync();
        var failedAttempts = user == null ? 0 : GetFailedAttempts(user);

        return new PinStatus
        {
            IsEnabled = await IsEnabledAsync(),
            HasPin = user != null && HasPin(user),
            IsLockedOut = failedAttempts >= maxFailedAttempts,
            RemainingAttempts = Math.Max(0, maxFailedAttempts - failedAttempts)
        };
    }

    public Task<bool> IsEnabledAsync()
    {
        return SettingProvider.GetAsync("Management.Pin.Enabled", false);
    }

    public async Task<PinVerificationOutcome> VerifyAsync(IdentityUser user, string pin)
    {
        var maxFailedAttempts = await GetMaxFailedAttemptsAsync();
        var failedAttempts = GetFailedAttempts(user);
        // The version is taken before any property changes, so a confirmation issued from this
        // outcome is bound to the version the user had when verified.
        var outcome = new PinVerificationOutcome { PinVersion = GetPinVersion(user) };

        // The no-PIN check runs before the lockout check, so a user without a PIN gets PinNotSet
        // and never LockedOut, whatever the counter says.
        if (!HasPin(user))
        {
            outcome.Status = PinVerificationStatus.PinNotSet;
            outcome.RemainingAttempts = Math.Max(0, maxFailedAttempts - failedAttempts);
            return outcome;
        }

        // Once the limit is reached, the hash is not checked and the counter is not raised.
        // RemainingAttempts keeps its default of 0.
        if (failedAttempts >= maxFailedAttempts)
        {
            outcome.Status = PinVerificationStatus.LockedOut;
            return outcome;
        }

        // An empty or null PIN is treated as a failure without calling the hasher, so it still
        // counts toward lockout.
        var verification = string.IsNullOrEmpty(pin)
            ? PasswordVerificationResult.Failed
            : PasswordHasher.VerifyHashedPassword(user, user.GetProperty<string>(PinHashProperty), pin);

        if (verification == PasswordVerificationResult.Failed)
        {
            // The counter is saved before returning, so it survives the request. With a limit of 5
            // and 4 earlier failures, the count becomes 5, remaining is 0, the status is LockedOut
            // and a warning is logged. With 2 earlier failures, the count becomes 3, remaining is
            // 2 and the status is WrongPin.
            failedAttempts++;
            user.SetProperty(PinFailedAttemptsProperty, failedAttempts);
            await SaveAsync(user);

            outcome.RemainingAttempts = Math.Max(0, maxFailedAttempts - failedAttempts);
            outcome.Status = outcome.RemainingAttempts == 0 ? PinVerificationStatus.LockedOut : PinVerificationStatus.WrongPin;
            if (outcome.Status == PinVerificationStatus.LockedOut)
            {
                Logger.LogWarning("User {UserId} is locked out of PIN verification after {FailedAttempts} failed attempts", user.Id, failedAttempts);
            }
            return outcome;
        }

        // A successful verification writes only when there is something to change (a non-zero
        // counter or a hash in an older format), so the common case does no database update.
        if (failedAttempts != 0 || verification == PasswordVerificationResult.SuccessRehashNeeded)
        {
            user.SetProperty(PinFailedAttemptsProperty, 0);
            if (verification == PasswordVerificationResult.SuccessRehashNeeded)
            {
                // The hasher accepted the stored hash but asked for a rehash, so the same plain
                // PIN is hashed again in the current format.
                user.SetProperty(PinHashProperty, PasswordHasher.HashPassword(user, pin));
            }
            await SaveAsync(user);
        }

        outcome.Status = PinVerificationStatus.Success;
        // The counter is now zero, so the full limit remains.
        outcome.RemainingAttempts = maxFailedAttempts;
        return outcome;
    }

    public async Task<TimeSpan> GetConfirmationLifetimeAsync()
    {
        // With the default of 300 seconds, a confirmation lives for 5 minutes.
        return TimeSpan.FromSeconds(await SettingProvider.GetAsync("Management.Pin.ConfirmationLifetimeSeconds", 300));
    }

    /// <summary>Clears the PIN and the failed attempts and raises the PIN version; true when a PIN was set.</summary>
    public async Task<bool> ResetAsync(IdentityUser user, IdentityUser actor)
    {
        // This is read before the hash is cleared; otherwise it would always be false.
        var hadPin = HasPin(user);
        user.SetProperty(PinHashProperty, null);
        user.SetProperty(PinFailedAttemptsProperty, 0);
        // Raising the version (for example from 0 to 1) makes any confirmation bound to an earlier
        // PinVersion no longer match.
        user.SetProperty(PinVersionProperty, GetPinVersion(user) + 1);
        await SaveAsync(user);

        // The actor may be null. The log then records empty actor id and name.
        Logger.LogInformation("PIN of user {UserId} reset by {ActorId} ({ActorUserName}); a PIN was set: {HadPin}",
            user.Id, actor?.Id, actor?.UserName, hadPin);
        return hadPin;
    }

    public Task LogConfirmationConsumedAsync(IdentityUser user, string purpose)
    {
        Logger.LogInformation("PIN confirmation for {Purpose} consumed by user {UserId} ({UserName})", purpose, user.Id, user.UserName);
        return Task.CompletedTask;
    }

    public static int GetPinVersion(IdentityUser user)
    {
        // A user whose PIN was never reset has no stored version and reads as 0.
        return user.GetProperty(PinVersionProperty, 0);
    }

    private static bool HasPin(IdentityUser user)
    {
        return !string.IsNullOrEmpty(user.GetProperty<string>(PinHashProperty));
    }

    private static int GetFailedAttempts(IdentityUser user)
    {
        return user.GetProperty(PinFailedAttemptsProperty, 0);
    }

    private Task<int> GetMaxFailedAttemptsAsync()
    {
        // With the default of 5, a user is locked out at the fifth failure. A setting of 0 makes
        // every user read as locked out, because 0 >= 0.
        return SettingProvider.GetAsync("Management.Pin.MaxFailedAttempts", 5);
    }

    private async Task SaveAsync(IdentityUser user)
    {
        var result = await UserManager.UpdateAsync(user);
        if (result.Succeeded)
        {
            return;
        }

        var errors = string.Join(" ", result.Errors.Select(e => e.Description));
        // A concurrency failure becomes AbpDbConcurrencyException, so callers can tell a
        // conflicting update apart from other identity errors. Those are joined with spaces into
        // an AbpException.
        if (result.Errors.Any(e => e.Code == nameof(IdentityErrorDescriber.ConcurrencyFailure)))
        {
            throw new AbpDbConcurrencyException(errors);
        }
        throw new AbpException("Could not save the PIN state of user " + user.Id + ": " + errors);
    }
}
