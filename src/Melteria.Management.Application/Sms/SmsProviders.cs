using Volo.Abp;
using Volo.Abp.Sms;

namespace Melteria.Management.Sms;

/// <summary>The configuration of an SMS provider; each provider's sender derives its own.</summary>
public abstract class SmsProviderConfiguration
{
    public bool TestingMode { get; set; }

    /// <summary>Where every message goes in testing mode.</summary>
    public string TestNumber { get; set; }
}

/// <summary>A sender that takes its provider's configuration before sending.</summary>
public interface IConfigurableSmsSender
{
    void Configure(SmsProviderConfiguration configuration);
}

/// <summary>Gives the sender of a provider (a keyed <see cref="ISmsSender"/>), configured.</summary>
public interface ISmsProviderFactory
{
    ISmsSender Create(string providerName);
}

public class AbpSmsOptions
{
    public SmsProviderConfigurations Providers { get; } = new();
}

/// <summary>The configurations of the SMS providers by name; each Get gives a new instance, so that a sender's
/// changes (its tenant's settings) stay its own.</summary>
public class SmsProviderConfigurations
{
    private readonly Dictionary<string, Func<SmsProviderConfiguration>> _factories = new(StringComparer.OrdinalIgnoreCase);

    public void Configure<TConfiguration>(string providerName, Action<TConfiguration> configure)
        where TConfiguration : SmsProviderConfiguration, new()
    {
        _factories[providerName] = () =>
        {
            var configuration = new TConfiguration();
            configure(configuration);
            return configuration;
        };
    }

    public SmsProviderConfiguration GetConfiguration(string providerName)
    {
        return _factories.TryGetValue(providerName, out var factory)
            ? factory()
            : throw new AbpException("No SMS provider is configured with the name " + providerName);
    }
}
