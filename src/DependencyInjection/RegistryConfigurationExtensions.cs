/*
 * Binds the configuration section named EffortlessConfiguration, or a given section name, onto an
 * existing EffortlessSetup and returns that same instance so calls can chain.
 */
using CynoDex.Configuration.Client;
using Microsoft.Extensions.Configuration;

namespace CynoDex.Configuration.DependencyInjection;

public static class RegistryConfigurationExtensions
{
    private const string DefaultSectionName = "EffortlessConfiguration";

    public static EffortlessSetup ReadFromConfiguration(
        this EffortlessSetup registryConfiguration,
        IConfiguration configuration,
        string sectionName = DefaultSectionName)
    {
        // Binding overwrites only the properties whose keys appear in the section; the rest keep
        // their current values.
        configuration.GetSection(sectionName).Bind(registryConfiguration);
        return registryConfiguration;
    }

}
