/*
 * Tests notification configuration over HTTP in fresh tenants of the shared NotificationFactory.
 * It covers per-handler enablement and the tenant's master switch, and that dispatch sends one
 * event per user and handler type only while both allow it. It also covers a portal-send
 * notification dispatched in a tenant with no configuration saved. Sends are observed through
 * recorded RealTimeNotifyEto events, filtered by tenant because the recorder is shared across
 * tests.
 */
using Dignite.Abp.Notifications;

namespace Melteria.Management.Tests;

[Collection(nameof(NotificationCollection))]
public class NotificationConfigurationTests(NotificationFactory factory)
{
    private const string Api = "/api/app/notification-configuration/";

    [Fact]
    public async Task Configurations_are_listed_per_handler_and_reference_saved_and_the_master_switch_set()
    {
        var http = factory.Client(tenant: (await factory.CreateTenantAsync()).ToString());
        // Handler and reference types are passed by name here; the third test passes them as
        // numbers.
        const string isEnabled = Api + "is-enabled?notificationName=Ris.Order.PortalSendFailed&handlerType=RealTimeNotification&userReferenceType=Role";

        // A new tenant has nothing configured, so the check starts false.
        Assert.False((bool)(await http.PostJsonAsync(isEnabled)).Json);
        // Tuples read (handler, user reference, enabled); (0, 1, true) switches on exactly the
        // pair the isEnabled query names.
        await http.ConfigureAsync("Ris.Order.PortalSendFailed", (0, 1, true));
        Assert.True((bool)(await http.PostJsonAsync(isEnabled)).Json);
        var definition = (await http.GetJsonAsync(Api + "with-configurations")).Json.Single(d => (string)d["notificationName"] == "Ris.Order.PortalSendFailed");
        var configuration = definition["configurations"].Single();
        Assert.Equal(0, (int)configuration["handlerType"]);
        // Both reference types are listed under the one handler, with only the second switched on.
        Assert.Equal([false, true], configuration["userReferenceConfigs"].Select(c => (bool)c["isEnabled"]));
        await http.ConfigureAsync("Ris.Order.PortalSendFailed", (0, 1, false));
        Assert.False((bool)(await http.PostJsonAsync(isEnabled)).Json);

        // The master switch starts off in a new tenant, independent of the per-handler rows saved
        // above.
        Assert.False((bool)(await http.GetJsonAsync(Api + "master-enabled")).Json);
        await http.PostJsonAsync(Api + "set-master-enabled?isEnabled=true");
        Assert.True((bool)(await http.GetJsonAsync(Api + "master-enabled")).Json);
    }

    [Fact]
    public async Task Dispatch_sends_once_per_user_and_handler_while_the_master_switch_and_the_configuration_allow()
    {
        var tenant = await factory.CreateTenantAsync();
        var http = factory.Client(tenant: tenant.ToString());
        var (doctor, other) = (await http.UserAsync("d1"), await http.UserAsync("d2"));
        // The (2, 1) row is saved but off, so that pair sends nothing.
        await http.ConfigureAsync("T.Dispatch", (0, 0, true), (0, 1, true), (1, 0, true), (2, 1, false));
        // Events of this tenant reduced to (user, handler type) pairs and sorted, so the assertion
        // doesn't depend on delivery order.
        var sent = () => factory.Events<RealTimeNotifyEto>().Where(e => e.TenantId == tenant)
            .Select(e => (e.UserIds.Single().ToString(), e.Data.NotificationHandlerType)).Order().ToList();

        await http.DispatchAsync(tenant, "T.Dispatch", new { ConnectedDoctorId = doctor, RoleUserId = doctor });
        // Dispatched while the master switch is off; no event may follow.
        Assert.Empty(sent()); // the master switch is off

        await http.PostJsonAsync(Api + "set-master-enabled?isEnabled=true");
        // doctor is both connected doctor and role user yet gets one real-time and one e-mail
        // event, not one per reference. T.Other has no configuration and adds nothing.
        await http.DispatchAsync(tenant, "T.Dispatch", new { ConnectedDoctorId = doctor, RoleUserId = doctor });
        await http.DispatchAsync(tenant, "T.Dispatch", new { RoleUserId = other });
        await http.DispatchAsync(tenant, "T.Other", new { RoleUserId = other });
        Assert.Equal([(doctor, NotificationHandlerType.RealTimeNotification), (doctor, NotificationHandlerType.Email),
            (other, NotificationHandlerType.RealTimeNotification)], sent());

        // With the enabled rows turned off, a further dispatch adds nothing, so the count stays at
        // three.
        await http.ConfigureAsync("T.Dispatch", (0, 0, false), (0, 1, false), (1, 0, false));
        await http.DispatchAsync(tenant, "T.Dispatch", new { ConnectedDoctorId = doctor, RoleUserId = other });
        Assert.Equal(3, sent().Count);
    }

    [Fact]
    public async Task Remote_dispatch_request_seeds_the_realtime_defaults_in_its_tenant_and_notifies_the_doctor()
    {
        var tenant = await factory.CreateTenantAsync();
        var http = factory.Client(tenant: tenant.ToString());
        var doctor = await http.UserAsync("doc");
        await http.PostJsonAsync(Api + "set-master-enabled?isEnabled=true");

        // Each dispatch is answered 202 with no template or configuration saved first. Afterwards
        // the tenant holds one template of handler type 0 and an enabled (0, 0) configuration.
        foreach (var code in new[] { "P1", "P2" })
        {
            Assert.Equal(202, (await http.DispatchAsync(tenant, "Ris.Order.PortalSendSucceeded",
                new { ConnectedDoctorId = doctor, PatientName = "Pat", PatientCode = code, ServiceName = "CT" })).Status);
        }

        var sent = factory.Events<RealTimeNotifyEto>().Where(e => e.TenantId == tenant).ToList();
        Assert.Equal([doctor, doctor], sent.Select(e => e.UserIds.Single().ToString()));
        // The second event's content is rendered from its own data, with patient code P2.
        Assert.StartsWith("Pat (P2) - CT: sent to the patient portal.\n", sent[1].Data.Content);
        Assert.Equal(0, (int)(await http.GetJsonAsync("/api/app/notification-template/templates")).Json.Single()["handlerType"]);
        Assert.True((bool)(await http.PostJsonAsync(Api + "is-enabled?notificationName=Ris.Order.PortalSendSucceeded&handlerType=0&userReferenceType=0")).Json);
    }
}
