/*
 * Tests notification templates over HTTP in fresh tenants of the shared NotificationFactory, all
 * on one notification name. Saving again bumps the version and moves the old content into history.
 * Restoring a history entry makes a new version, listings group templates per notification, and
 * deletion works by name and handler or by id. Further tests cover preview rendering, the
 * placeholder list with its sources, and that each template action checks its own permission.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.PermissionManagement;

namespace Melteria.Management.Tests;

[Collection(nameof(NotificationCollection))]
public class NotificationTemplateTests(NotificationFactory factory)
{
    private const string Api = "/api/app/notification-template/", Name = "Management.WhatsApp.Disconnected";
    /// <summary>
    /// ByName ends in handlerType= so callers append a handler name; History always asks for the
    /// Email handler.
    /// </summary>
    private const string ByName = Api + "template?templateName=" + Name + "&handlerType=", History = Api + "template-history?templateName=" + Name + "&handlerType=Email";

    [Fact]
    public async Task Templates_are_created_updated_with_history_restored_listed_and_deleted()
    {
        var http = factory.Client(tenant: (await factory.CreateTenantAsync()).ToString());

        // The handler type is sent as 1 and comes back named Email.
        var created = (await http.TemplateAsync(Name, 1, "v1 {InstanceName}")).Json;
        Assert.Equal((1, "Email"), ((int)created["version"], (string)created["notificationType"]));
        Assert.True((DateTime)created["creationTime"] > DateTime.Today.AddDays(-1));
        // Saving the same name and handler again updates in place: same id, version 2.
        var updated = (await http.TemplateAsync(Name, 1, "v2", "<b>v2</b>")).Json;
        Assert.Equal((created["id"], 2, "<b>v2</b>"), (updated["id"], (int)updated["version"], (string)updated["templateContentHtml"]));
        var sms = (await http.TemplateAsync(Name, 2, "sms")).Json;

        Assert.Equal("v2", (string)(await http.GetJsonAsync(ByName + "Email")).Json["templateContent"]);
        Assert.Equal("sms", (string)(await http.GetJsonAsync(Api + sms["id"] + "/template-by-id")).Json["templateContent"]);
        var history = (await http.GetJsonAsync(History)).Json;
        // History holds only version 1, created by admin; the current version 2 is not in it.
        Assert.Equal((1, "v1 {InstanceName}", "admin"), ((int)history.Single()["version"], (string)history[0]["templateContent"], (string)history[0]["creatorName"]));

        // Restoring copies version 1's content into a new version 3 and pushes version 2 into
        // history, so history reads 2, 1, newest first.
        var restored = (await http.PostJsonAsync(Api + "restore-version?historyId=" + history[0]["id"])).Json;
        Assert.Equal(("v1 {InstanceName}", 3), ((string)restored["templateContent"], (int)restored["version"]));
        Assert.Equal([2, 1], (await http.GetJsonAsync(History)).Json.Select(h => (int)h["version"]));

        var group = (await http.GetJsonAsync(Api + "templates-grouped")).Json.Single(g => (string)g["notificationName"] == Name);
        Assert.Equal(("WhatsApp instance disconnected", 3), ((string)group["displayName"], (int)group["templates"]["Email"]["version"]));
        // Two templates exist: the Email one and the handler-2 one.
        Assert.Equal(2, (await http.GetJsonAsync(Api + "templates")).Json.Count());

        Assert.Equal(204, (await http.DeleteJsonAsync(ByName + "Email")).Status);
        var missing = await http.GetJsonAsync(ByName + "Email");
        // A missing template by name answers 403 with this message, and deleting it again also
        // gives 403; by id, a deleted template gives 404.
        Assert.Equal((403, $"Template '{Name}' for handler type 'Email' not found."), (missing.Status, (string)missing.Json["error"]["message"]));
        Assert.Equal(403, (await http.DeleteJsonAsync(ByName + "Email")).Status);
        Assert.Equal(204, (await http.DeleteJsonAsync(Api + sms["id"] + "/template-by-id")).Status);
        Assert.Equal(404, (await http.GetJsonAsync(Api + sms["id"] + "/template-by-id")).Status);
    }

    [Fact]
    public async Task Preview_renders_sample_data_and_placeholders_come_from_every_source()
    {
        var http = factory.Client(tenant: (await factory.CreateTenantAsync()).ToString());

        var preview = (await http.PostJsonAsync(Api + "preview-template", new
        {
            handlerType = 2, templateContent = "{UserName} {PhoneNumber} {Email} {X} {Y}", templateContentHtml = "<i>{UserFullName}</i>", sampleData = new { X = "x1" }
        })).Json;
        // User fields take sample values and X comes from sampleData. {Email} and the unknown {Y}
        // stay as written, although Email is listed among the placeholders below.
        Assert.Equal(("john.doe +1234567890 {Email} x1 {Y}", "<i>John Doe</i>"), ((string)preview["renderedContent"], (string)preview["renderedContentHtml"]));

        var placeholders = (await http.GetJsonAsync(Api + "available-placeholders?notificationName=" + Name + "&handlerType=Email")).Json
            .ToDictionary(p => (string)p["key"], p => (string)p["source"]);
        // Keys come grouped by source: system values, user fields, then the notification's own
        // fields.
        Assert.Equal(["now", "today", "utc_now", "UserName", "UserFullName", "Email", "PhoneNumber", "InstanceName", "ConnectionState", "DetectedAt"], placeholders.Keys);
        Assert.Equal(["System", "User", "UserDataContributor", "UserDataContributor", "NotificationConfigurator"],
            new[] { "now", "UserName", "Email", "PhoneNumber", "InstanceName" }.Select(k => placeholders[k]));
    }

    [Fact]
    public async Task Each_template_action_needs_its_own_permission()
    {
        var tenant = await factory.CreateTenantAsync();
        // The admin client creates the editor, who starts with no grants, so the listing is
        // refused.
        await factory.Client(tenant: tenant.ToString()).UserAsync("editor");
        var http = factory.Client("editor", tenant.ToString());
        Assert.Equal(403, (await http.GetJsonAsync(Api + "templates")).Status);

        // Grants only the base and Create permissions to the platformuser role. Creating then
        // works, but a second save (an update), history and delete are each refused, while reading
        // by name still works.
        await factory.InTenantAsync(tenant, async sp =>
        {
            foreach (var name in new[] { "Management.NotificationTemplateManagement", "Management.NotificationTemplateManagement.Create" })
                await sp.GetRequiredService<IPermissionManager>().SetAsync(name, "R", "platformuser", true);
            return 0;
        });
        Assert.Equal(200, (await http.TemplateAsync(Name, 1, "v1")).Status);
        Assert.Equal(403, (await http.TemplateAsync(Name, 1, "v2")).Status);
        Assert.Equal(403, (await http.GetJsonAsync(History)).Status);
        Assert.Equal(403, (await http.DeleteJsonAsync(ByName + "Email")).Status);
        Assert.Equal("v1", (string)(await http.GetJsonAsync(ByName + "Email")).Json["templateContent"]);
    }
}
