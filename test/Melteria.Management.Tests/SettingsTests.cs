/*
 * Checks settings exposed to service clients and settings written by incoming events. ReadAsync
 * resolves setting values inside a tenant, optionally as a given user, so user-level values can be
 * told apart from tenant-level ones. The first test shows which clients may read the
 * internal-settings endpoint and which values it returns. The second publishes distribution and
 * preference events through the broker client and reads back what they stored.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Security.Claims;
using Volo.Abp.SettingManagement;
using Volo.Abp.Settings;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class SettingsTests(ManagementFactory factory)
{
    private Task<string[]> ReadAsync(Guid tenant, Guid? userId, params string[] names) => factory.InTenantAsync(tenant, async sp =>
    {
        // Switching the current principal to the user lets the provider resolve that user's
        // values; disposing at the end restores the previous principal.
        using var user = userId.HasValue ? sp.GetRequiredService<ICurrentPrincipalAccessor>().Change(userId.Value) : null;
        var provider = sp.GetRequiredService<ISettingProvider>();
        var values = new List<string>();
        // Values are read one at a time and returned in the order the names were given.
        foreach (var name in names) values.Add(await provider.GetOrNullAsync(name));
        return values.ToArray();
    });

    [Fact]
    public async Task Internal_settings_are_given_to_an_allowed_service_client_only()
    {
        var tenant = await factory.CreateTenantAsync();
        await factory.InTenantAsync(tenant, async sp =>
        {
            var settings = sp.GetRequiredService<ISettingManager>();
            await settings.SetForCurrentTenantAsync("Pacs.DicomEngineInternalApiKey", "api-key");
            await settings.SetForCurrentTenantAsync("Pacs.DicomAuthBaseUrl", "http://dicom.local");
            // The password is stored as empty; the endpoint is expected to return null for it
            // below.
            await settings.SetForCurrentTenantAsync("Pacs.DicomAuthPassword", "");
            await settings.SetForCurrentTenantAsync("Ai.AuthToken", "ai-token");
            return 0;
        });
        var t = tenant.ToString();

        // A client with no user and the allowed client id gets the values; the username was never
        // set and comes back null.
        var (status, json) = await factory.Client(null, t, "Melteria_DicomEngine").GetJsonAsync("/api/app/internal-settings");
        Assert.Equal(200, status);
        Assert.Equal(new[] { "api-key", "http://dicom.local", null, null, "ai-token" },
            new[] { "dicomEngineInternalApiKey", "dicomAuthBaseUrl", "dicomAuthUsername", "dicomAuthPassword", "aiAuthToken" }.Select(n => (string)json[n]));
        // A different client id is refused with 403.
        Assert.Equal(403, (await factory.Client(null, t, "Melteria_Other").GetJsonAsync("/api/app/internal-settings")).Status);
        // The allowed client id with a user attached is also refused.
        Assert.Equal(403, (await factory.Client("admin", t, "Melteria_DicomEngine").GetJsonAsync("/api/app/internal-settings")).Status);
        // No client id at all gives 401 rather than 403.
        Assert.Equal(401, (await factory.Client(null, t).GetJsonAsync("/api/app/internal-settings")).Status);
    }

    [Fact]
    public async Task Settings_events_store_the_tenants_distribution_settings_and_the_users_preferences()
    {
        var tenant = await factory.CreateTenantAsync();
        var userId = await factory.UserAsync(tenant);
        var broker = factory.Client(null, tenant.ToString());
        // Each published event must be accepted with 202 before its stored values are read.
        async Task PublishAsync(string name, object body) => Assert.Equal(202, (await broker.PublishEventAsync(name, body)).Status);

        await PublishAsync("DistributionSettingsUpdatedEto", new { tenantId = tenant, enabled = true, defaultTatHours = 24, huntGroupUserIds = "u1,u2" });
        string[] distribution = ["Pacs.Distribution.Enabled", "Pacs.Distribution.DefaultTatHours", "Pacs.Distribution.HuntGroupUserIds"];
        Assert.Equal(new[] { "True", "24", "u1,u2" }, await ReadAsync(tenant, null, distribution));
        await PublishAsync("DistributionSettingsUpdatedEto", new { tenantId = tenant, enabled = false, defaultTatHours = 0 });
        // A later event overwrites all three: enabled false is stored as "False", and hours 0 and
        // the missing hunt group both become "".
        Assert.Equal(new[] { "False", "", "" }, await ReadAsync(tenant, null, distribution));

        await PublishAsync("RisUserPreferencesUpdatedEto", new { userId, preferences = new Dictionary<string, string> { ["Ris.Theme"] = "dark" } });
        await PublishAsync("UserPreferencesUpdatedEto", new { userId, preferences = new Dictionary<string, string> { ["Pacs.Layout"] = "2x2" } });
        await PublishAsync("StudiesGridStateUpdatedEto", new { userId, studiesGridState = "{\"sort\":\"date\"}" });
        // A null grid state leaves the earlier value in place, as the read below shows.
        await PublishAsync("StudiesGridStateUpdatedEto", new { userId, studiesGridState = (string)null });
        Assert.Equal(new[] { "dark", "2x2", "{\"sort\":\"date\"}" }, await ReadAsync(tenant, userId, "Ris.Theme", "Pacs.Layout", "Pacs.StudiesGridState"));
        // Without a user the same names resolve to null, so these values were stored for the user,
        // not the tenant.
        Assert.Equal(new string[] { null, null }, await ReadAsync(tenant, null, "Ris.Theme", "Pacs.StudiesGridState"));
    }
}
