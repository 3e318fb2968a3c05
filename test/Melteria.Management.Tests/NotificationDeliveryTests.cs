/*
 * Tests delivery of the T.Send notification channel by channel in fresh tenants. ArrangeAsync
 * switches the master switch on, saves the configuration rows and creates the user; tests then
 * save templates, dispatch and inspect what left the program. NotificationFactory.Requests records
 * outgoing HTTP requests and is cleared before dispatching, so counts cover only the dispatch.
 * Stored notifications, user notifications and queued messages are read back through
 * InTenantAsync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using AbpExt.WhatsApp;
using Dignite.Abp.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Stored = Dignite.Abp.NotificationCenter;

namespace Melteria.Management.Tests;

[Collection(nameof(NotificationCollection))]
public class NotificationDeliveryTests(NotificationFactory factory)
{
    /// <summary>
    /// rows are (handler, user reference, enabled) tuples saved for T.Send; the user is created
    /// after the configuration.
    /// </summary>
    private async Task<(Guid Tenant, HttpClient Http, string User)> ArrangeAsync(string user, params (int, int, bool)[] rows)
    {
        var tenant = await factory.CreateTenantAsync();
        var http = factory.Client(tenant: tenant.ToString());
        await http.PostJsonAsync("/api/app/notification-configuration/set-master-enabled?isEnabled=true");
        await http.ConfigureAsync("T.Send", rows);
        return (tenant, http, await http.UserAsync(user));
    }

    /// <summary>
    /// Each read runs in its own unit of work inside the tenant, after the dispatches have
    /// finished.
    /// </summary>
    private Task<T> StoredAsync<T>(Guid tenant, Func<IServiceProvider, Task<T>> read) => factory.InTenantAsync(tenant, read);

    [Fact]
    public async Task Email_is_sent_rendered_with_short_links_and_the_notification_marked_read()
    {
        var (tenant, http, user) = await ArrangeAsync("mail1", (1, 0, true));
        // Only r1 comes back shortened. The ScheduledReports link and the one with a fragment are
        // left as written and never sent out. noshort and down are sent for shortening but stay as
        // written.
        await http.TemplateAsync("T.Send", 1, "Hi {UserFullName} http://a.example/r/r1, http://a.example/ScheduledReports/Open/r2 http://a.example/x#f http://a.example/noshort http://a.example/down.");
        NotificationFactory.Requests.Clear();

        await http.DispatchAsync(tenant, "T.Send", new { ConnectedDoctorId = user, Subject = "Report" });
        await http.DispatchAsync(tenant, "T.Send", new { ConnectedDoctorId = user });

        var mails = factory.Emails.Where(m => m.To.ToString() == "mail1@x.test").ToList();
        // The data's Subject becomes the mail subject; without one the subject is Notification.
        Assert.Equal(["Report", "Notification"], mails.Select(m => m.Subject));
        Assert.Equal("Hi N mail1 https://sho.rt/r1, http://a.example/ScheduledReports/Open/r2 http://a.example/x#f http://a.example/noshort http://a.example/down.", mails[0].Body);
        var request = HttpUtility.ParseQueryString(NotificationFactory.Requests.First().Query);
        Assert.Equal(("shorturl", "http://a.example/r/r1"), (request["action"], request["url"]));
        // The signature is the lowercase hex MD5 of the request's timestamp followed by the token
        // tok.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(request["timestamp"] + "tok"))), request["signature"]);
        Assert.Equal(6, NotificationFactory.Requests.Count); // r1, noshort and down, twice; the others never go to YOURLS
        // Every user notification of the tenant ends in Read once sent.
        Assert.All(await StoredAsync(tenant, sp => sp.GetRequiredService<IRepository<Stored.UserNotification, Guid>>().GetListAsync()),
            n => Assert.Equal(UserNotificationState.Read, n.State));
    }

    [Fact]
    public async Task Sms_goes_through_the_configured_provider_and_WhatsApp_is_queued_pending()
    {
        var url = NotificationFactory.Url;
        // One pass per SMS provider, each in a fresh tenant. expected is path plus query, with the
        // body after a space when there is one. With test mode on, the epush request goes to the
        // test number 0999 instead of the user's 0100, and the password p&w is URL-encoded as
        // p%26w.
        foreach (var (provider, link, test, expected) in new[]
        {
            ("victorylink", url, "false", "/KannelSending/service.asmx/SendSMS?UserName=us&Password=p%26w&SMSText=Sms%20sms1%20https%3A%2F%2Fsho.rt%2Fs1&SMSLang=A&SMSSender=Mel&SMSReceiver=0100&"),
            ("epush", url + "/epush?u={0}&p={1}&t={2}&s={3}&r={4}", "true", "/epush?u=us&p=p%26w&t=Sms%20sms1%20https%3A%2F%2Fsho.rt%2Fs1&s=Mel&r=0999"),
            ("external", url, "false", "/api/sms/send {\"phoneNumber\":\"0100\",\"messageText\":\"Sms sms1 https://sho.rt/s1\"}")
        })
        {
            // Handlers 2 and 3, both for reference 1, carry the SMS and the queued message.
            var (tenant, http, user) = await ArrangeAsync("sms1", (2, 1, true), (3, 1, true));
            await factory.SetAsync(tenant, ("SMS.SMSProvider", provider), ("SMS.SMSProviderLink", link), ("SMS.SMSProviderUserName", "us"),
                ("SMS.SMSProviderPassword", "p&w"), ("SMS.SMSProviderSender", "Mel"), ("SMS.SMSTestMode", test), ("SMS.SMSTestNumber", "0999"));
            await http.TemplateAsync("T.Send", 2, "Sms {UserName} http://a.example/r/s1");
            await http.TemplateAsync("T.Send", 3, "Wa {UserName} http://a.example/r/w1");
            NotificationFactory.Requests.Clear();

            await http.DispatchAsync(tenant, "T.Send", new { RoleUserId = user });

            // Exactly one request besides the shortening calls must leave per pass.
            var (path, query, body) = NotificationFactory.Requests.Single(r => r.Path != "/yourls-api.php");
            Assert.Equal(expected, path + query + (body == "" ? "" : " " + body));
            var stored = await StoredAsync(tenant, sp => sp.GetRequiredService<IRepository<Stored.Notification, Guid>>().GetListAsync());
            // The provider's reply, here reply: plus the path, is kept on the stored SMS
            // notification as its VendorReply property.
            Assert.Equal("reply:" + path, stored.Single(n => n.Data.NotificationHandlerType == NotificationHandlerType.Sms).GetProperty<string>("VendorReply"));
            var message = (await StoredAsync(tenant, sp => sp.GetRequiredService<IRepository<Message, Guid>>().GetListAsync())).Single();
            // The second channel is not sent during dispatch: it is stored as an urgent pending
            // Message with the user's number and the rendered, shortened text.
            Assert.Equal(("0100", "Wa sms1 https://sho.rt/w1", MessageStatusEnum.Pending, true),
                (message.PhoneNumber, message.MessageContent, message.MessageStatus, message.IsUrgent));
            Assert.All(await StoredAsync(tenant, sp => sp.GetRequiredService<IRepository<Stored.UserNotification, Guid>>().GetListAsync()),
                n => Assert.Equal(UserNotificationState.Read, n.State));
        }
    }
}
