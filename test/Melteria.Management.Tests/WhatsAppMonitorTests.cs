/*
 * Drives the WhatsApp connection monitor by invoking its non-public DoWorkAsync through
 * reflection, one call per poll. One tenant points at the local listener, whose reported state the
 * test sets through States. The other tenant points at a port where nothing answers. Alert e-mails
 * are read from the factory by recipient, so the test can check when alerts go out and to which
 * users.
 */
using System.Reflection;
using Melteria.Management.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;

namespace Melteria.Management.Tests;

[Collection(nameof(NotificationCollection))]
public class WhatsAppMonitorTests(NotificationFactory factory)
{
    /// <summary>
    /// Each call runs one polling pass with a fresh worker context over the factory's services.
    /// </summary>
    private Task PollAsync() => (Task)typeof(WhatsAppConnectionMonitorWorker).GetMethod("DoWorkAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(factory.Services.GetRequiredService<WhatsAppConnectionMonitorWorker>(), [new PeriodicBackgroundWorkerContext(factory.Services)])!;

    [Fact]
    public async Task Two_down_readings_alert_the_active_users_of_the_roles_once_per_outage()
    {
        var (down, unreachable) = (await factory.CreateTenantAsync(), await factory.CreateTenantAsync());
        var http = factory.Client(tenant: down.ToString());
        await http.PostJsonAsync("/api/app/notification-configuration/set-master-enabled?isEnabled=true");
        await http.UserAsync("ops1");
        await http.UserAsync("ops2", active: false);
        await factory.Client(tenant: unreachable.ToString()).PostJsonAsync("/api/app/notification-configuration/set-master-enabled?isEnabled=true");
        await factory.Client(tenant: unreachable.ToString()).UserAsync("ops3");
        foreach (var (tenant, baseUrl) in new[] { (down, NotificationFactory.Url), (unreachable, "http://127.0.0.1:1") })
        {
            // The role name is given with spaces and a different case from "platformuser", yet
            // ops1 and ops3 still receive alerts.
            await factory.SetAsync(tenant, ("WhatsApp.ConnectionMonitorEnabled", "true"), ("WhatsApp.WaApiBaseUrl", baseUrl),
                ("WhatsApp.WaApiInstanceName", "inst-" + tenant), ("WhatsApp.ConnectionAlertRoles", " PlatformUser "));
        }
        var alerts = (string user) => factory.Emails.Where(m => m.To.ToString() == user + "@x.test").Select(m => m.Body).ToList();

        NotificationFactory.States["inst-" + down] = "close";
        await PollAsync();
        // One down reading alone does not alert.
        Assert.Empty(alerts("ops1"));
        await PollAsync();
        await PollAsync();
        // The second down reading alerts, and the third adds nothing: exactly one e-mail per
        // outage.
        Assert.StartsWith($"WhatsApp instance \"inst-{down}\" is disconnected (state: close) since ", alerts("ops1").Single());
        // A tenant whose API cannot be reached is reported with state "unreachable".
        Assert.StartsWith($"WhatsApp instance \"inst-{unreachable}\" is disconnected (state: unreachable)", alerts("ops3").Single());
        // The inactive user in the alerted role gets nothing.
        Assert.Empty(alerts("ops2"));

        NotificationFactory.States["inst-" + down] = "open";
        // An "open" reading ends the outage, so the next two "connecting" readings start a new one
        // and send a second alert.
        await PollAsync();
        NotificationFactory.States["inst-" + down] = "connecting";
        await PollAsync();
        await PollAsync();
        Assert.Contains("(state: connecting)", alerts("ops1")[1]);
        // The unreachable tenant's outage never ended, so it still has just one alert.
        Assert.Single(alerts("ops3"));

        // The monitor is switched off for both tenants, since the factory and listener stay shared
        // with the rest of the collection.
        await factory.SetAsync(down, ("WhatsApp.ConnectionMonitorEnabled", "false"));
        await factory.SetAsync(unreachable, ("WhatsApp.ConnectionMonitorEnabled", "false"));
    }
}
