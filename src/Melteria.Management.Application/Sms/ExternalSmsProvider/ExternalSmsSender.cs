using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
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
            Configuration.TestingMode = await _settingProvider.GetAsync<bool>("SMS.SMSTestMode", true);
            Configuration.TestNumber = (await _settingProvider.GetOrNullAsync("SMS.SMSTestNumber")) ?? Configuration.TestNumber;

            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new InvalidOperationException("SMS Provider Link is not configured for external SMS service.");
            }

            var urlPattern = new Regex(@"\bhttps?:\/\/[^\s()<>]+(?:\([\w\d]+\)|([^\s\p{P}]|\/))");
            List<string>? urls = urlPattern.Matches(smsMessage.Text)
                                       .Select(match => match.Value)
                                       .ToList();
            string messageText = smsMessage.Text;

            foreach (var url in urls)
            {
                var shortUrl = await _urlShorten.Shorten(url);
                messageText = messageText.Replace(url, shortUrl);
            }

            var payload = new
            {
                phoneNumber = Configuration.TestingMode ? Configuration.TestNumber : smsMessage.PhoneNumber,
                messageText = messageText
            };

            var client = _httpClientFactory.CreateClient("CustomSMSSender");

            var requestUrl = baseUrl.TrimEnd('/') + "/api/sms/send";

            var response = await client.PostAsJsonAsync(requestUrl, payload);
            var vendorReply = await response.Content.ReadAsStringAsync();

            smsMessage.Properties.Add("VendorReply", vendorReply);
        }
    }
}
