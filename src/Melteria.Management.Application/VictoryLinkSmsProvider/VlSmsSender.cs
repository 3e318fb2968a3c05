/*
 * Sends an SMS with one HTTP GET. Each send reads credentials, sender, address and testing fields
 * from settings, falling back to the configured values. It then shortens any links in the text,
 * builds a query string from escaped values, and stores the provider's reply on the message.
 */
using System.Threading.Tasks;
using Melteria.Management.Sms;
using Melteria.Management.UrlShorten;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;
using Volo.Abp.Sms;

namespace Melteria.Management.VictoryLinkSmsProvider;

[ExposeKeyedService<ISmsSender>("victorylink")] // Expose as keyed service for VictoryLink SMS provider
public class VlSmsSender : SmsSenderBase<VictoryLinkConfiguration>, ITransientDependency
{
    private readonly ISettingProvider _settingProvider;
    private readonly IUrlShorten UrlShorten;
    private System.Net.Http.IHttpClientFactory HttpClientFactory;


    public VlSmsSender(ISettingProvider settingProvider, IUrlShorten urlShorten, System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        _settingProvider = settingProvider;
        UrlShorten = urlShorten;
        HttpClientFactory = httpClientFactory;
    }
    public override async Task SendAsync(SmsMessage smsMessage)
    {
        Configuration.UserId = (await _settingProvider.GetOrNullAsync("SMS.SMSProviderUserName")) ?? Configuration.UserId;
        Configuration.Password = (await _settingProvider.GetOrNullAsync("SMS.SMSProviderPassword")) ?? Configuration.Password;
        Configuration.Sender = (await _settingProvider.GetOrNullAsync("SMS.SMSProviderSender")) ?? Configuration.Sender;
        Configuration.Url = (await _settingProvider.GetOrNullAsync("SMS.SMSProviderLink")) ?? Configuration.Url;
        // Unlike the others, this defaults to true when unset, so without the setting every
        // message goes to TestNumber.
        Configuration.TestingMode = await _settingProvider.GetAsync<bool>("SMS.SMSTestMode", true);
        Configuration.TestNumber = (await _settingProvider.GetOrNullAsync("SMS.SMSTestNumber")) ?? Configuration.TestNumber;

        string messageText = await UrlShorten.ShortenUrlsAsync(smsMessage.Text);

        // EscapeDataString throws on null, so user, password, sender and receiver must each come
        // from a setting or the configuration. The receiver is TestNumber in testing mode,
        // otherwise the message's number.
        var getUrl = $"KannelSending/service.asmx/SendSMS?UserName={System.Uri.EscapeDataString(Configuration.UserId)}&Password={System.Uri.EscapeDataString(Configuration.Password)}&SMSText={System.Uri.EscapeDataString(messageText)}&SMSLang=A&SMSSender={System.Uri.EscapeDataString(Configuration.Sender)}&SMSReceiver={System.Uri.EscapeDataString(Configuration.TestingMode ? Configuration.TestNumber : smsMessage.PhoneNumber)}&";

        var client = HttpClientFactory.CreateClient();
        // The path above is relative, so a base address without a trailing '/' loses its last
        // segment when the two are joined.
        client.BaseAddress = new System.Uri(Configuration.Url);
        var response = await client.GetAsync(getUrl);

        // The body is stored under VendorReply whatever the status code, after the request
        // completes.
        smsMessage.Properties.Add("VendorReply", await response.Content.ReadAsStringAsync());
    }
}
