// Stand-in for ABP Framework (Volo.Abp.Emailing, Volo.Abp.MailKit, Volo.Abp.Sms): e-mail through MailKit with the SMTP
// settings Abp.Mailing.Smtp.* (ABP's defaults), honouring AbpMailKitOptions.SecureSocketOption; the SMS sender contract.
using System.Net.Mail;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Settings;

namespace Volo.Abp.Emailing
{
    public interface IEmailSender
    {
        /// <summary>
        /// The only send method here, unlike ABP's sender, which also has to/subject/body overloads
        /// and QueueAsync.
        /// </summary>
        Task SendAsync(MailMessage mail, bool normalize = true);
    }
}

namespace Volo.Abp.MailKit
{
    using Volo.Abp.Emailing;

    public class AbpMailKitOptions
    {
        public SecureSocketOptions? SecureSocketOption { get; set; }
    }

    public class AbpMailKitModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
            => Configure<AbpSettingOptions>(options =>
            {
                options.DefaultValues["Abp.Mailing.DefaultFromAddress"] = "noreply@abp.io";
                options.DefaultValues["Abp.Mailing.Smtp.Host"] = "127.0.0.1";
                options.DefaultValues["Abp.Mailing.Smtp.Port"] = "25";
            });
    }

    public class MailKitSmtpEmailSender(ISettingProvider settingProvider, IOptions<AbpMailKitOptions> options) : IEmailSender, ITransientDependency
    {
        /// <summary>
        /// normalize is ignored, so a mail with no From is sent without one, unlike ABP, which
        /// fills From from Abp.Mailing.DefaultFromAddress.
        /// </summary>
        public async Task SendAsync(MailMessage mail, bool normalize = true)
        {
            using var client = new global::MailKit.Net.Smtp.SmtpClient();
            var host = await settingProvider.GetOrNullAsync("Abp.Mailing.Smtp.Host");
            var port = await settingProvider.GetAsync("Abp.Mailing.Smtp.Port", 25);
            var enableSsl = await settingProvider.GetAsync<bool>("Abp.Mailing.Smtp.EnableSsl");
            await client.ConnectAsync(host, port,
                options.Value.SecureSocketOption ?? (enableSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable));
            var userName = await settingProvider.GetOrNullAsync("Abp.Mailing.Smtp.UserName");
            if (!string.IsNullOrEmpty(userName))
            {
                await client.AuthenticateAsync(userName, await settingProvider.GetOrNullAsync("Abp.Mailing.Smtp.Password"));
            }
            await client.SendAsync(MimeMessage.CreateFromMailMessage(mail));
            await client.DisconnectAsync(true);
        }
    }
}

namespace Volo.Abp.Sms
{
    public interface ISmsSender
    {
        Task SendAsync(SmsMessage smsMessage);
    }

    public class SmsMessage(string phoneNumber, string text)
    {
        public string PhoneNumber { get; } = phoneNumber;
        public string Text { get; } = text;
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}
