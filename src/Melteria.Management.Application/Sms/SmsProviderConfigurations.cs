/*
 * Configuration types of three SMS providers, each in its own namespace and built on the shared
 * testing fields. Two of them add credentials, a sender and an address; the external one adds
 * nothing.
 */
using Melteria.Management.Sms;

namespace Melteria.Management.VictoryLinkSmsProvider
{
    /// <summary>
    /// VlSmsSender uses this Url as the HTTP client's base address, not as a format string.
    /// </summary>
    public class VictoryLinkConfiguration : SmsProviderConfiguration
    {
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Sender { get; set; }
        public string Url { get; set; }
    }
}

namespace Melteria.Management.EpushSmsProvider
{
    public class EpushConfiguration : SmsProviderConfiguration
    {
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Sender { get; set; }

        /// <summary>A format string: {0} user, {1} password, {2} text, {3} sender, {4} receiver.</summary>
        public string Url { get; set; }
    }
}

namespace Melteria.Management.Sms.ExternalSmsProvider
{
    public class ExternalSmsConfiguration : SmsProviderConfiguration;
}
