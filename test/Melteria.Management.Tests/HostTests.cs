/*
 * Checks that the localization resource-names endpoint refuses a client built with no user (401)
 * and gives a tenant's client 200 and a list that includes "Management".
 */
namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class HostTests(ManagementFactory factory)
{
    [Fact]
    public async Task Signed_in_user_of_a_tenant_reaches_the_protected_services()
    {
        var tenant = await factory.CreateTenantAsync();

        Assert.Equal(401, (await factory.Client(user: null).GetJsonAsync("/api/app/localization-text/resource-names")).Status);
        var (status, json) = await factory.Client(tenant: tenant.ToString()).GetJsonAsync("/api/app/localization-text/resource-names");
        Assert.Equal(200, status);
        Assert.Contains("Management", json["value"]!.Values<string>());
    }
}
