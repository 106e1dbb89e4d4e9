/*
 * Hosted service that brings the registry to its initialized state when the host starts. It runs
 * the setup's init callbacks, registers every injected status reporter and feature handler, and
 * then signals that initialization is done. Stopping does nothing.
 */
using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Features;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Hosting;

internal class ConfigurationInitService : IHostedService
{
    private EffortlessSetup _registryConfiguration;
    private Client.EffortlessConfigurationRegistry _registry;
    private IEnumerable<IStatusReporter> _statusReporters;
    private IEnumerable<IEffortlessFeatureHandler> _featureHandlers;

    public ConfigurationInitService(
        EffortlessSetup registryConfiguration,
        Client.EffortlessConfigurationRegistry registry,
        IEnumerable<IStatusReporter> statusReporters,
        IEnumerable<IEffortlessFeatureHandler> featureHandlers
    )
    {
        _registryConfiguration = registryConfiguration;
        _registry = registry;
        _statusReporters = statusReporters;
        _featureHandlers = featureHandlers;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Callbacks run one at a time in list order, each awaited before the next, so later ones
        // can rely on earlier registrations.
        foreach (var init in _registryConfiguration.InitList)
            await init(_registry);

        foreach (var reporter in _statusReporters)
            await _registry.AddStatusReporter(reporter);

        foreach (var handler in _featureHandlers)
            await _registry.AddFeatureHandler(handler);

        // This runs last, after all reporters and handlers have been added.
        await _registry.TriggerInitialized();
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
