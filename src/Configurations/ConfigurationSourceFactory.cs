/*
 * Holds the IServiceProvider from which extension methods resolve what they need to build
 * configuration sources.
 */
using System;

namespace CynoDex.Configuration.Configurations;

public class ConfigurationSourceFactory
{
    public ConfigurationSourceFactory(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    /// <summary>
    /// Its provider answers null for every service type, so GetRequiredService calls made through
    /// this factory throw.
    /// </summary>
    public static readonly ConfigurationSourceFactory NullFactory = new(new NullServiceProvider());
    public IServiceProvider ServiceProvider { get; }

    private sealed class NullServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
