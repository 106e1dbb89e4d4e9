/*
 * Builds JSON-file configuration sources and registers them. A registry call is forwarded to its
 * Factory, which resolves a typed logger from its service provider and passes it, with the file
 * path and the schema's JsonSchema, to a JsonFileConfigurationSource. AddJsonFileSource then hands
 * that source to the registry and returns the locator it produces.
 */
using System.Threading.Tasks;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Schema;
using Json.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace CynoDex.Configuration.Configurations;

public static class ConfigurationSourceFactoryExtensions
{
    public static IEffortlessConfigurationSource CreateJsonFileSource(this IEffortlessConfigurationRegistry registry,
        string filePath, EffortlessSchema effortlessSchema) => CreateJsonFileSource(registry.Factory, filePath, effortlessSchema);
    public static IEffortlessConfigurationSource CreateJsonFileSource(this ConfigurationSourceFactory factory,
        string filePath,  EffortlessSchema effortlessSchema)
    {
        
        // Throws if no such logger is registered, for example when the factory is NullFactory.
        var logger = factory.ServiceProvider.GetRequiredService<ILogger<JsonFileConfigurationSource>>();

        return new JsonFileConfigurationSource(logger, filePath, effortlessSchema.Schema);
    }

    public static async Task<ConfigurationUnitLocator> AddJsonFileSource(this IEffortlessConfigurationRegistry registry, string filePath,
        EffortlessSchema effortlessSchema)
    {
        IEffortlessConfigurationSource source = CreateJsonFileSource(registry, filePath, effortlessSchema);
        return await registry.AddConfigurationUnitAsync(source);
    }
}
