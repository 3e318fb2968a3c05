/*
 * Stores the configuration handed over by the factory, typed to the provider's own configuration
 * class, for SendAsync implementations to read.
 */
using System.Threading.Tasks;
using Volo.Abp.Sms;

namespace Melteria.Management.Sms
{
    public abstract class SmsSenderBase<TConfiguration> : ISmsSender, IConfigurableSmsSender where TConfiguration : SmsProviderConfiguration
    {
        public TConfiguration Configuration { get; set; }

        public virtual void Configure(SmsProviderConfiguration configuration)
        {
            // Throws InvalidCastException when given a configuration of another subtype.
            Configuration = (TConfiguration)configuration;
        }

        public abstract Task SendAsync(SmsMessage smsMessage);
    }
}
