/*
 * NotificationFactory points the URL shortener settings at a local HTTP listener. That listener is
 * started once for the process and also answers the SMS and WhatsApp calls the tests route to it.
 * Every request is queued with its path, query string and body, and the reply depends on the path,
 * with connection states taken from States. NotificationHttp wraps the user, template, dispatch
 * and configuration endpoints as HttpClient extensions. The collection definition shares one
 * factory among the tests that use it.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.SettingManagement;

namespace Melteria.Management.Tests;

/// <summary>The program with YOURLS at a local listener that also stands in for the SMS gateways and the WhatsApp
/// Evolution API: it records each request and answers a short link (an error page for a link with "down"), the instance's state or "reply:" + path.</summary>
public class NotificationFactory : ManagementFactory
{
    /// <summary>
    /// Static and shared by every test in the process, so readers must pick out their own entries.
    /// </summary>
    public static ConcurrentQueue<(string Path, string Query, string Body)> Requests { get; } = new();
    /// <summary>
    /// Keyed by WhatsApp instance name; an instance with no entry reports "open".
    /// </summary>
    public static ConcurrentDictionary<string, string> States { get; } = new();
    /// <summary>
    /// Start runs on first access of the type, so the listener exists before any factory reads Url.
    /// </summary>
    public static string Url { get; } = Start();

    public NotificationFactory()
    {
        Settings["UrlShortenConfiguration:BaseUrl"] = Url;
        Settings["UrlShortenConfiguration:Token"] = "tok";
        Settings["WhatsApp:UrgentNotificationNames:0"] = "T.Send";
    }

    private static string Start()
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        // Port 0 lets the system pick a free port; after start, Urls holds the actual bound
        // address.
        app.Urls.Add("http://127.0.0.1:0");
        app.Run(async context =>
        {
            var (path, query) = (context.Request.Path.Value!, context.Request.Query);
            // The body is read in full before replying so the recorded request is complete.
            Requests.Enqueue((path, context.Request.QueryString.Value, await new StreamReader(context.Request.Body).ReadToEndAsync()));
            // Any "url" query value containing "down" gets status 502.
            var down = query["url"].ToString().Contains("down");
            context.Response.StatusCode = down ? 502 : 200;
            await context.Response.WriteAsync(
                path == "/yourls-api.php" ? (query["url"].ToString().Contains("noshort") ? "{}" : down ? "<html>Bad Gateway</html>"
                    : new JObject { ["shorturl"] = "https://sho.rt/" + new Uri(query["url"]!).Segments[^1] }.ToString())
                : path.StartsWith("/instance/connectionState/") ? $"{{\"instance\":{{\"state\":\"{States.GetValueOrDefault(path[26..], "open")}\"}}}}"
                : "reply:" + path);
        });
        // Blocks on start because a static initializer cannot await.
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }

    /// <summary>
    /// Settings are written one after another inside the tenant; the 0 satisfies InTenantAsync's
    /// return value.
    /// </summary>
    public Task SetAsync(Guid tenant, params (string Name, string Value)[] settings) => InTenantAsync(tenant, async sp =>
    {
        foreach (var (name, value) in settings) await sp.GetRequiredService<ISettingManager>().SetForCurrentTenantAsync(name, value);
        return 0;
    });
}

public static class NotificationHttp
{
    /// <summary>A platform user (role "platformuser") with the e-mail name@x.test and a phone number; gives its user id.</summary>
    public static async Task<string> UserAsync(this HttpClient http, string name, bool active = true)
        => (string)(await http.PostJsonAsync("/api/app/platform-user/platform-user", new
        {
            userName = name, email = name + "@x.test", password = "1q2w3E*", phoneNumber = "0100", name = "N", surName = name, isActive = active
        })).Json!["value"]!["userId"];

    /// <summary>
    /// The template name doubles as the notification definition name; html stays null unless given.
    /// </summary>
    public static Task<(int Status, JToken Json)> TemplateAsync(this HttpClient http, string name, int handler, string content, string html = null)
        => http.PostJsonAsync("/api/app/notification-template/or-update-template", new
        {
            templateName = name, notificationDefinition = name, handlerType = handler, templateContent = content, templateContentHtml = html
        });

    public static Task<(int Status, JToken Json)> DispatchAsync(this HttpClient http, Guid tenant, string name, object properties)
        => http.PublishEventAsync("NotificationDispatchRequestEto", new { tenantId = tenant, notificationName = name, properties });

    /// <summary>
    /// Each tuple becomes one configuration row of handler type, user reference type and enabled
    /// flag.
    /// </summary>
    public static Task<(int Status, JToken Json)> ConfigureAsync(this HttpClient http, string name, params (int Handler, int Reference, bool On)[] rows)
        => http.PostJsonAsync("/api/app/notification-configuration/save-configuration", new
        {
            notificationName = name, configurations = rows.Select(r => new { handlerType = r.Handler, userReferenceType = r.Reference, isEnabled = r.On })
        });
}

/// <summary>
/// Binds NotificationCollection to one shared NotificationFactory, so its tests share the listener
/// and the recorded e-mails.
/// </summary>
[CollectionDefinition(nameof(NotificationCollection))]
public class NotificationCollection : ICollectionFixture<NotificationFactory>;
