/*
 * Builds an ISmsSender for a provider name by resolving the keyed service registered under that
 * name and handing it the matching configuration from AbpSmsOptions.
 */
using Melteria.Management.Sms.ExternalSmsProvider;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Sms;

namespace Melteria.Management.Sms
{
    public class SmsProviderFactory : ISmsProviderFactory, ISingletonDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly AbpSmsOptions _options;

        public SmsProviderFactory(IServiceProvider serviceProvider, IOptions<AbpSmsOptions> options)
        {
            _serviceProvider = serviceProvider;
            _options = options.Value;
        }

        public ISmsSender Create(string providerName)
        {
            var config = _options.Providers.GetConfiguration(providerName);

            // Get the named service (keyed service in .NET 8)
            var sender = _serviceProvider.GetRequiredKeyedService<ISmsSender>(providerName);

            // Configure it only if it's an IConfigurableSmsSender
            if (sender is IConfigurableSmsSender configurable)
            {
                // Both senders shown are transient, so each Create call configures a fresh
                // instance.
                configurable.Configure(config);
            }

            return sender;
        }
    }
}
