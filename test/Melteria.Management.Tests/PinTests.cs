/*
 * Drives the PIN endpoints over HTTP against a fresh tenant per arrangement. ArrangeAsync turns
 * the tenant's PIN settings on with a limit of three attempts and stores a hashed PIN for one
 * user. It then hands back a client acting as that user. VerifyAsync posts to the verify endpoint
 * and requires status 200, so outcomes and refusals are read from the JSON body's "value" or
 * "errors" rather than from the status code.
 */
using Melteria.Management.Pin;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Data;
using Volo.Abp.Identity;
using Volo.Abp.SettingManagement;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Melteria.Management.Tests;

/// <summary>
/// Tests in the collection share one ManagementFactory, so each arrangement creates its own tenant
/// and user to keep attempt counters and settings apart.
/// </summary>
[Collection(nameof(ManagementCollection))]
public class PinTests(ManagementFactory factory)
{
    /// <summary>A tenant whose PIN setting is on (3 attempts) and a user with PIN 1234, kept as PinManager keeps it.</summary>
    private async Task<(Guid Tenant, Guid User, HttpClient Http)> ArrangeAsync(bool enabled = true)
    {
        var tenant = await factory.CreateTenantAsync();
        var userId = await factory.UserAsync(tenant);
        await factory.InTenantAsync(tenant, async sp =>
        {
            var settings = sp.GetRequiredService<ISettingManager>();
            await settings.SetForCurrentTenantAsync("Management.Pin.Enabled", enabled.ToString());
            await settings.SetForCurrentTenantAsync("Management.Pin.MaxFailedAttempts", "3");
            var users = sp.GetRequiredService<IdentityUserManager>();
            var user = await users.GetByIdAsync(userId);
            // The hash comes from the same IPasswordHasher the service resolves, so verifying
            // "1234" later compares against a value that hasher can check.
            user.SetProperty(PinManager.PinHashProperty, sp.GetRequiredService<IPasswordHasher<IdentityUser>>().HashPassword(user, "1234"));
            // Returning the update result gives InTenantAsync the value its delegate must produce.
            return await users.UpdateAsync(user);
        });
        // The client carries the user id and tenant id, so every call runs as this user inside
        // this tenant.
        return (tenant, userId, factory.Client(userId.ToString(), tenant.ToString()));
    }

    private static async Task<JToken> VerifyAsync(HttpClient http, string pin, string purpose = "report.sign")
    {
        var (status, json) = await http.PostJsonAsync("/api/app/pin/verify", new { pin, purpose });
        // Wrong PINs, bad purposes and missing PINs still answer 200; their outcome is in the
        // body.
        Assert.Equal(200, status);
        return json;
    }

    [Fact]
    public async Task Verify_issues_a_single_use_confirmation_for_its_purpose_and_wrong_pins_count_down()
    {
        var (_, _, http) = await ArrangeAsync();
        var status = (await http.GetJsonAsync("/api/app/pin/status")).Json["value"]!;
        // Before any attempt, remainingAttempts equals the configured limit of 3.
        Assert.Equal((true, true, false, 3), ((bool)status["isEnabled"], (bool)status["hasPin"], (bool)status["isLockedOut"], (int)status["remainingAttempts"]));

        var wrong = (await VerifyAsync(http, "9999"))["value"]!;
        // One wrong PIN takes the count from 3 to 2 without a lockout.
        Assert.Equal((false, false, 2), ((bool)wrong["succeeded"], (bool)wrong["isLockedOut"], (int)wrong["remainingAttempts"]));
        var right = (await VerifyAsync(http, "1234"))["value"]!;
        // A correct PIN brings remainingAttempts back to the full 3.
        Assert.Equal((true, 3), ((bool)right["succeeded"], (int)right["remainingAttempts"]));
        // The confirmation expires about 300 seconds after issue; the 290–301 window allows for
        // request time and rounding.
        Assert.InRange(((DateTime)right["expiresAt"]!).ToUniversalTime(), DateTime.UtcNow.AddSeconds(290), DateTime.UtcNow.AddSeconds(301));

        var token = (string)right["confirmationToken"];
        async Task<bool> ValidateAsync(string purpose) => (bool)(await http.PostJsonAsync("/api/app/pin/validate-confirmation", new { token, purpose })).Json["value"]!;
        // A mismatched purpose is refused and does not use up the token, since the next call with
        // the right purpose still succeeds.
        Assert.False(await ValidateAsync("other.purpose"));
        Assert.True(await ValidateAsync("report.sign"));
        // The same token and purpose fail the second time, so a confirmation is good for one use.
        Assert.False(await ValidateAsync("report.sign"));
    }

    [Fact]
    public async Task Pin_locks_out_at_the_limit_until_reset_and_refuses_bad_purposes_and_a_disabled_pin()
    {
        var (tenant, userId, http) = await ArrangeAsync();
        // The bad purpose is refused before it counts as an attempt: after it, two wrong PINs
        // leave 1 and the third reaches 0 and locks.
        Assert.Equal("The confirmation purpose is not valid.", (string)(await VerifyAsync(http, "1234", "bad purpose!"))["errors"]![0]);
        for (var i = 0; i < 2; i++) await VerifyAsync(http, "0000");
        var locked = (await VerifyAsync(http, "0000"))["value"]!;
        Assert.Equal((true, 0), ((bool)locked["isLockedOut"], (int)locked["remainingAttempts"]));
        // While locked out, even the correct PIN is not accepted.
        Assert.False((bool)(await VerifyAsync(http, "1234"))["value"]!["succeeded"]);

        // The user's own client gets 403 from reset; a client built with only the tenant succeeds.
        Assert.Equal(403, (await http.PostJsonAsync($"/api/app/pin/reset?userId={userId}")).Status);
        var (status, json) = await factory.Client(tenant: tenant.ToString()).PostJsonAsync($"/api/app/pin/reset?userId={userId}");
        Assert.Equal((200, true), (status, (bool)json["value"]!));
        var after = (await http.GetJsonAsync("/api/app/pin/status")).Json["value"]!;
        // Reset clears the stored PIN and the lockout and restores the full 3 attempts.
        Assert.Equal((false, false, 3), ((bool)after["hasPin"], (bool)after["isLockedOut"], (int)after["remainingAttempts"]));
        Assert.Equal("No PIN is set for this user.", (string)(await VerifyAsync(http, "1234"))["errors"]![0]);

        // A second tenant with the setting off makes verify refuse before the PIN is checked.
        var (_, _, disabled) = await ArrangeAsync(enabled: false);
        Assert.Equal("PIN protection is not enabled.", (string)(await VerifyAsync(disabled, "1234"))["errors"]![0]);
    }
}
