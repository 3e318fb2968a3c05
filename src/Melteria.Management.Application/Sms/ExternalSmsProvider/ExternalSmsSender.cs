/*
 * Sends an SMS by posting JSON with phoneNumber and messageText to /api/sms/send under the base
 * URL from the SMS.SMSProviderLink setting. Unlike the epush sender, it reads no credentials or
 * sender from settings, only the base URL and the test-mode pair.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Melteria.Management.UrlShorten;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;
using Volo.Abp.Sms;

namespace Melteria.Management.Sms.ExternalSmsProvider
{
    [ExposeKeyedService<ISmsSender>("external")]
    public class ExternalSmsSender : SmsSenderBase<ExternalSmsConfiguration>, ITransientDependency
    {
        private readonly ISettingProvider _settingProvider;
        private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
        private IUrlShorten _urlShorten;

        public ExternalSmsSender(ISettingProvider settingProvider, System.Net.Http.IHttpClientFactory httpClientFactory, IUrlShorten urlShorten)
        {
            _settingProvider = settingProvider;
            _httpClientFactory = httpClientFactory;
            _urlShorten = urlShorten;
        }

        public override async Task SendAsync(SmsMessage smsMessage)
        {
            var baseUrl = await _settingProvider.GetOrNullAsync("SMS.SMSProviderLink");
            // A missing setting means test mode is on, which routes every message to TestNumber.
            Configuration.TestingMode = await _settingProvider.GetAsync<bool>("SMS.SMSTestMode", true);
            Configuration.TestNumber = (await _settingProvider.GetOrNullAsync("SMS.SMSTestNumber")) ?? Configuration.TestNumber;

            // This throws after the test settings are already copied into Configuration, but
            // before any URL shortening or HTTP work.
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new InvalidOperationException("SMS Provider Link is not configured for external SMS service.");
            }

            string messageText = await _urlShorten.ShortenUrlsAsync(smsMessage.Text);

            var payload = new
            {
                phoneNumber = Configuration.TestingMode ? Configuration.TestNumber : smsMessage.PhoneNumber,
                messageText = messageText
            };

            // Uses the named client CustomSMSSender, so any handlers or base settings registered
            // under that name apply.
            var client = _httpClientFactory.CreateClient("CustomSMSSender");

            // Trailing slashes are trimmed, so a base of host/ or host// both yield
            // host/api/sms/send.
            var requestUrl = baseUrl.TrimEnd('/') + "/api/sms/send";

            var response = await client.PostAsJsonAsync(requestUrl, payload);
            var vendorReply = await response.Content.ReadAsStringAsync();

            smsMessage.Properties.Add("VendorReply", vendorReply);
        }
    }
}
