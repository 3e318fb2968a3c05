/*
 * Drives the localization-text endpoints over HTTP as two tenants. It checks that a scope-1 save
 * shadows the scope-0 value only in its own tenant, and that listing filters, sorts and pages. It
 * also checks that an overridden error text reaches validation messages and that reset falls back
 * one scope at a time. A second test checks that reading and writing each need a permission. Text
 * builds the save and reset body, and ListAsync wraps the list call, asserting 200 and unwrapping
 * the "value" envelope.
 */
using Newtonsoft.Json.Linq;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class LocalizationTextTests(ManagementFactory factory)
{
    private const string Api = "/api/app/localization-text";

    /// <summary>
    /// Body shared by save and reset: resourceName is always Management and culture defaults to en.
    /// Reset calls pass a null value.
    /// </summary>
    private static object Text(int scope, string key, string value, string culture = "en")
        => new { scope, resourceName = "Management", cultureName = culture, key, value };

    /// <summary>
    /// Every list query is pinned to the Management resource; the caller appends its filters as raw
    /// query text.
    /// </summary>
    private static async Task<JToken> ListAsync(HttpClient http, string query)
    {
        var (status, json) = await http.GetJsonAsync($"{Api}?resourceName=Management&{query}");
        Assert.Equal(200, status);
        return json["value"]!;
    }

    [Fact]
    public async Task Tenant_override_wins_over_the_host_one_in_its_tenant_and_in_the_programs_messages()
    {
        var (mine, other) = (await factory.CreateTenantAsync(), await factory.CreateTenantAsync());
        var (http, otherHttp) = (factory.Client(tenant: mine.ToString()), factory.Client(tenant: other.ToString()));
        var cultures = (await http.GetJsonAsync($"{Api}/cultures")).Json["value"]!;
        Assert.Equal(new[] { "en", "ar" }, cultures.Select(c => (string)c["cultureName"]));

        const string key = "Management:Pin:Busy";
        // Saved through the first tenant's client at scope 0 but read back through the other
        // tenant below. A scope-0 value is therefore seen in every tenant, while the scope-1 save
        // stays in its own.
        Assert.True((bool)(await http.PostJsonAsync($"{Api}/save", Text(0, key, "Host busy", "ar"))).Json["isSuccess"]!);
        var saved = (await http.PostJsonAsync($"{Api}/save", Text(1, key, "Tenant busy", "ar"))).Json["value"]!;
        Assert.Equal(("Tenant busy", 1, "ar"), ((string)saved["effectiveValue"], (int)saved["overrideScope"]!, (string)saved["cultureName"]));
        var get = (await otherHttp.GetJsonAsync($"{Api}/get?resourceName=Management&cultureName=ar&key={key}")).Json["value"]!;
        Assert.Equal(("Host busy", 0), ((string)get["effectiveValue"], (int)get["overrideScope"]!));

        // Filters combine: culture ar, overridden at scope 1 and value containing busy leave
        // exactly the one tenant override.
        var page = await ListAsync(http, "cultureName=ar&onlyOverridden=true&overrideScope=1&value=busy&sorting=key desc&maxResultCount=10");
        Assert.Equal((1, key), ((int)page["totalCount"]!, (string)page["items"]![0]!["key"]));
        // The key filter matches by containment: four keys match, sorted descending. skipCount=1
        // and maxResultCount=2 return the second and third, while totalCount still counts all
        // four.
        var keys = await ListAsync(otherHttp, "cultureName=en&key=NotificationTemplateManagement.&sorting=key desc&skipCount=1&maxResultCount=2");
        Assert.Equal(new[] { "Permission:Management.NotificationTemplateManagement.Update", "Permission:Management.NotificationTemplateManagement.Delete" },
            keys["items"]!.Select(i => (string)i["key"]));
        Assert.Equal(4, (int)keys["totalCount"]!);

        // Overrides the text of error code 412 in this tenant only. {0} and {1} take the field and
        // object names, so the empty value below fails with this text here and with the default
        // English text in the other tenant.
        await http.PostJsonAsync($"{Api}/save", Text(1, "ErrorCode:Management:412", "{0} fehlt in {1}"));
        var (status, json) = await http.PostJsonAsync($"{Api}/save", Text(1, "Any", ""));
        Assert.Equal(400, status);
        Assert.Equal("Value fehlt in LocalizationText", (string)json["error"]!["validationErrors"]![0]!["message"]);
        Assert.Equal("Value of LocalizationText cannot be empty", (string)(await otherHttp.PostJsonAsync($"{Api}/save", Text(1, "Any", ""))).Json["error"]!["validationErrors"]![0]!["message"]);

        // Reset removes one scope at a time. After dropping the tenant override the host value
        // shows again, and only after the host reset does the key report no override at all.
        await http.PostJsonAsync($"{Api}/reset", Text(1, key, null, "ar"));
        Assert.Equal("Host busy", (string)(await http.GetJsonAsync($"{Api}/get?resourceName=Management&cultureName=ar&key={key}")).Json["value"]!["effectiveValue"]);
        await http.PostJsonAsync($"{Api}/reset", Text(0, key, null, "ar"));
        var reset = (await http.GetJsonAsync($"{Api}/get?resourceName=Management&cultureName=ar&key={key}")).Json["value"]!;
        Assert.Equal((JTokenType.Null, false), (reset["overrideScope"]!.Type, (bool)reset["isOverridden"]!));
    }

    [Fact]
    public async Task Texts_are_refused_without_their_permissions()
    {
        var tenant = await factory.CreateTenantAsync();
        var none = factory.Client((await factory.UserAsync(tenant)).ToString(), tenant.ToString());
        var reader = factory.Client((await factory.UserAsync(tenant, "reader", "Management.LocalizationText")).ToString(), tenant.ToString());

        Assert.Equal(403, (await none.GetJsonAsync($"{Api}/resource-names")).Status);
        Assert.Equal(200, (await reader.GetJsonAsync($"{Api}/resource-names")).Status);
        Assert.Equal(403, (await reader.PostJsonAsync($"{Api}/save", Text(1, "Any", "x"))).Status);
        Assert.Equal(403, (await reader.PostJsonAsync($"{Api}/reset", Text(1, "Any", null))).Status);
    }
}
