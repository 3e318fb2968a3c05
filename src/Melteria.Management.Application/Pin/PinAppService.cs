/*
 * Handles the signed-in user's PIN: reading its status, verifying it to obtain a purpose-bound
 * confirmation token, consuming that token, and a permission-gated reset of any user's PIN.
 * VerifyAsync and ValidateConfirmationAsync form a two-step flow. A successful verification issues
 * a token through PinConfirmationManager, tagged with user, tenant, purpose and PIN version. A
 * later call hands that token back to be consumed for the caller's id, tenant and purpose. Attempt
 * counting and lockout are decided inside PinManager, and its outcomes are mapped to ResultDto
 * values built from FluentResults, with localized failure messages.
 */
using System;
using System.Threading.Tasks;
using Melteria.Management.Localization;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Data;
using Volo.Abp.Identity;
using Volo.Abp.Uow;

namespace Melteria.Management.Pin;

/// <summary>
/// Every method requires an authenticated caller; ResetAsync also requires the
/// Management.UserPin.Reset permission.
/// </summary>
[Authorize]
public class PinAppService : ManagementAppService, IPinAppService
{
    private readonly PinManager _pinManager;
    private readonly PinConfirmationManager _confirmationManager;
    private readonly IdentityUserManager _userManager;

    public PinAppService(
        PinManager pinManager,
        PinConfirmationManager confirmationManager,
        IdentityUserManager userManager)
    {
        _pinManager = pinManager;
        _confirmationManager = confirmationManager;
        _userManager = userManager;
    }

    public async Task<ResultDto<PinStatusDto>> GetStatusAsync()
    {
        Guid userId;
        if (CurrentUser.Id.HasValue)
        {
            userId = CurrentUser.Id.GetValueOrDefault();
        }
        else
        {
            // A caller without an id gets the NotSet message, not a separate authentication error.
            return FluentResults.Result
                                .Fail<PinStatusDto>(L["Management:Pin:NotSet"].Value)
                                .ToResultDto();
        }

        var status = await _pinManager.GetStatusAsync(userId);

        return FluentResults.Result
                            .Ok(new PinStatusDto
                            {
                                IsEnabled = status.IsEnabled,
                                HasPin = status.HasPin,
                                IsLockedOut = status.IsLockedOut,
                                RemainingAttempts = status.RemainingAttempts
                            })
                            .ToResultDto();
    }

    public async Task<ResultDto<PinVerificationResultDto>> VerifyAsync(PinVerifyDto input)
    {
        Guid userId;
        if (CurrentUser.Id.HasValue)
        {
            userId = CurrentUser.Id.GetValueOrDefault();
        }
        else
        {
            return Fail<PinVerificationResultDto>("Management:Pin:NotSet");
        }

        // The purpose is checked before the PIN is verified, so an unknown purpose fails without
        // reaching PinManager.VerifyAsync.
        if (!PinConfirmationToken.IsValidPurpose(input.Purpose))
        {
            return Fail<PinVerificationResultDto>("Management:Pin:InvalidPurpose");
        }

        // Nothing to confirm against when protection is off
        if (!await _pinManager.IsEnabledAsync())
        {
            return Fail<PinVerificationResultDto>("Management:Pin:Disabled");
        }

        // Unlike the FindByIdAsync calls below, ABP's GetByIdAsync throws when the user does not
        // exist instead of returning null.
        var user = await _userManager.GetByIdAsync(userId);

        // A concurrent verification updates the same user row; the conflicting commit is rejected
        // with a concurrency exception rather than silently overwriting the other's attempt increments.
        PinVerificationOutcome outcome;
        try
        {
            // requiresNew gives the verification its own transaction, committed by CompleteAsync
            // before any token is issued. The attempt bookkeeping therefore stays saved even if
            // the surrounding request's unit of work later fails.
            using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                outcome = await _pinManager.VerifyAsync(user, input.Pin);
                await uow.CompleteAsync();
            }
        }
        catch (AbpDbConcurrencyException)
        {
            return Fail<PinVerificationResultDto>("Management:Pin:Busy");
        }

        switch (outcome.Status)
        {
            case PinVerificationStatus.Success:
                // The token lifetime is read from PinManager at issue time, and outcome.PinVersion
                // is bound into the token.
                var (token, expiresAt) = await _confirmationManager.IssueAsync(
                    userId,
                    CurrentTenant.Id,
                    input.Purpose,
                    await _pinManager.GetConfirmationLifetimeAsync(),
                    outcome.PinVersion);

                return FluentResults.Result
                                    .Ok(new PinVerificationResultDto
                                    {
                                        Succeeded = true,
                                        RemainingAttempts = outcome.RemainingAttempts,
                                        ConfirmationToken = token,
                                        ExpiresAt = expiresAt
                                    })
                                    .ToResultDto();
            case PinVerificationStatus.PinNotSet:
                return Fail<PinVerificationResultDto>("Management:Pin:NotSet");
            // Every other status lands here and is returned as a successful result with Succeeded
            // left false. Callers must read Succeeded and IsLockedOut rather than the result's own
            // success flag. IsLockedOut is true only for LockedOut.
            default:
                return FluentResults.Result
                                    .Ok(new PinVerificationResultDto
                                    {
                                        IsLockedOut = outcome.Status == PinVerificationStatus.LockedOut,
                                        RemainingAttempts = outcome.RemainingAttempts
                                    })
                                    .ToResultDto();
        }
    }

    public async Task<ResultDto<bool>> ValidateConfirmationAsync(PinConfirmationValidateDto input)
    {
        // A caller without an id gets Ok(false), the same answer as a rejected token.
        if (CurrentUser.Id is not { } userId)
        {
            return FluentResults.Result
                                .Ok(false)
                                .ToResultDto();
        }

        // The caller's own id and tenant are passed with the token and purpose; the returned flag
        // alone decides the result.
        var consumed = await _confirmationManager.ConsumeAsync(
            input.Token,
            userId,
            CurrentTenant.Id,
            input.Purpose);

        // Only a successful consumption is logged - a rejected token is not an unlock of anything.
        if (consumed)
        {
            // FindByIdAsync returns null for a missing user, in which case consumption still
            // reports true but nothing is logged.
            var user = await _userManager.FindByIdAsync(userId.ToString());
            if (user is not null)
            {
                await _pinManager.LogConfirmationConsumedAsync(user, input.Purpose);
            }
        }

        return FluentResults.Result
                            .Ok(consumed)
                            .ToResultDto();
    }

    [Authorize("Management.UserPin.Reset")]
    public async Task<ResultDto<bool>> ResetAsync(Guid userId)
    {
        // An unknown user id yields Ok(false) rather than a failure.
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user is null)
        {
            return FluentResults.Result
                                .Ok(false)
                                .ToResultDto();
        }

        // The actor is null when the caller has no id or cannot be found, and is passed to
        // ResetAsync as it is.
        var actor = CurrentUser.Id.HasValue
            ? await _userManager.FindByIdAsync(CurrentUser.Id.GetValueOrDefault().ToString())
            : null;

        var reset = await _pinManager.ResetAsync(user, actor);

        return FluentResults.Result
                            .Ok(reset)
                            .ToResultDto();
    }

    /// <summary>
    /// Treats code as a localization key and builds a failed result carrying the localized text for
    /// that key.
    /// </summary>
    private ResultDto<T> Fail<T>(string code)
    {
        return FluentResults.Result
                            .Fail<T>(L[code].Value)
                            .ToResultDto();
    }
}
