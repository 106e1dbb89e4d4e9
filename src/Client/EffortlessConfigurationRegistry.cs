/*
 * Keeps the running application's configuration units, status reporters and feature handlers, and
 * publishes changes to them through the messenger. Units live in a concurrent dictionary keyed by
 * locator, and each successful add or remove sends a ConfigurationChangedContract event at once.
 * Reporters sit in an immutable list that is swapped atomically, and features sit in a name-keyed
 * dictionary. A change to either, or any reporter's TriggerStatusChanged event, rebuilds a full
 * status report and sends it as an AppStatusChangedContract event. These status events are
 * suppressed until TriggerInitialized has run once, and that call sends the first report.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using eMessenger;
using eMessenger.Contracts;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Msg;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Client;

internal sealed class EffortlessConfigurationRegistry(
    IMessenger messenger,
    MessagingContext messagingContext, EffortlessSetup registryConfiguration,
    ConfigurationSourceFactory factory, ILogger<EffortlessConfigurationRegistry> logger) : IEffortlessConfigurationRegistry
{
    private readonly IMessenger _messenger = messenger;
    /// <summary>
    /// Keyed by the unit descriptor's locator, so TryAdd is what rejects a second unit with an
    /// existing locator.
    /// </summary>
    private readonly ConcurrentDictionary<ConfigurationUnitLocator, LocalConfigurationUnit> _unitDictionary =
        new();

    /// <summary>
    /// Replaced as a whole through ImmutableInterlocked, so StatusReporters and CreateStatusReport
    /// always enumerate a consistent snapshot while adds and removes run concurrently.
    /// </summary>
    private ImmutableList<IStatusReporter> _statusReporters = [];
    private readonly ConcurrentDictionary<string, IEffortlessFeatureHandler> _featureDictionary = new();

    public ConfigurationAppDescriptor Application { get; } = new(
        new ConfigurationAppLocator(messagingContext.OwnId),
        registryConfiguration.ApplicationType,
        registryConfiguration.Environment,
        registryConfiguration.Profile,
        registryConfiguration.ApplicationVersion,
        registryConfiguration.ApplicationPath,
        registryConfiguration.DisplayName);

    public string DisplayName => Application.DisplayName;
    public DirectoryInfo ConfigRootFolder { get; } = new(registryConfiguration.ConfigRootFolder);
    /// <summary>
    /// A property initializer cannot read the instance property Application, so the same descriptor
    /// is built again from the same inputs; the folder is the full path of the root folder joined
    /// with the application key.
    /// </summary>
    public DirectoryInfo AppConfigFolder { get; } = new (
            Path.Combine(new DirectoryInfo(registryConfiguration.ConfigRootFolder).FullName,
            new ConfigurationAppDescriptor(
                new ConfigurationAppLocator(messagingContext.OwnId),
                registryConfiguration.ApplicationType,
                registryConfiguration.Environment,
                registryConfiguration.Profile,
                registryConfiguration.ApplicationVersion,
                registryConfiguration.ApplicationPath,
                registryConfiguration.DisplayName)
                .GetApplicationKey()));

    public ConfigurationSourceFactory Factory { get; } = factory;
    public bool Initialized { get; private set; }
    public IReadOnlyDictionary<ConfigurationUnitLocator, LocalConfigurationUnit>
        LocalConfigurationUnits => _unitDictionary;

    public IReadOnlyCollection<IStatusReporter> StatusReporters => _statusReporters;

    public IReadOnlyDictionary<string, IEffortlessFeatureHandler> FeatureHandlers => _featureDictionary;

    public async Task<ConfigurationUnitLocator> AddConfigurationUnitAsync(IEffortlessConfigurationSource unit)
    {
        // The descriptor is derived from the application and the unit's source URI, and the
        // with-expression copies the unit's ReadOnly flag onto it.
        var descriptor = ConfigurationUnitDescriptor.From(Application, unit.Source) with
        {
            ReadOnly = unit.ReadOnly
        };
        var localUnit = new LocalConfigurationUnit(descriptor, unit);
        var locator = descriptor.Locator;
        // A duplicate locator throws before any event is sent, so listeners never see an Added
        // event for a unit that was not stored.
        if (!_unitDictionary.TryAdd(locator, localUnit))
        {
            throw new InvalidOperationException("Configuration unit already exists.");
        }

        // Unlike the status events, this Added event is sent even before TriggerInitialized has
        // been called.
        await _messenger.SendAsync(new ConfigurationChangedContract.Event(descriptor,
            ConfigurationUnitEvent.Added));
        return locator;
    }

    public async Task RemoveConfigurationUnitAsync(ConfigurationUnitLocator locator)
    {
        // Only a unit that was registered is announced as Removed.
        if (_unitDictionary.TryRemove(locator, out var localUnit))
        {
            await _messenger.SendAsync(new ConfigurationChangedContract.Event(localUnit.Descriptor,
                ConfigurationUnitEvent.Removed));
        }
    }

    public async Task AddStatusReporter(IStatusReporter statusReporter)
    {
        // The handler is subscribed before the reporter joins the list, so a status change raised
        // during registration is still reported once initialized.
        statusReporter.TriggerStatusChanged += StatusReporterStatusChanged;
        ImmutableInterlocked.Update(ref _statusReporters, x => x.Add(statusReporter));
        await SendAppStatusChanged();
    }

    public async Task RemoveStatusReporter(IStatusReporter statusReporter)
    {
        // Update returns false when Remove leaves the list unchanged, so an unknown reporter is
        // neither unsubscribed nor causes a status event.
        if (ImmutableInterlocked.Update(ref _statusReporters, x => x.Remove(statusReporter)))
        {
            statusReporter.TriggerStatusChanged -= StatusReporterStatusChanged;
            await SendAppStatusChanged();
        }
    }

    /// <summary>
    /// async void matches the event handler signature, so exceptions here are not observed by the
    /// caller; they are logged, as one thrown from async void would end the process.
    /// </summary>
    private async void StatusReporterStatusChanged(object? sender, EventArgs e)
    {
        try
        {
            await SendAppStatusChanged();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while sending the status");
        }
    }

    public async Task AddFeatureHandler(IEffortlessFeatureHandler featureHandler)
    {
        // Handlers with a null or blank name are ignored without an error or an event.
        if (!string.IsNullOrWhiteSpace(featureHandler.Name))
        {
            // On a duplicate name the first handler stays registered, but a status event is still
            // sent.
            _featureDictionary.TryAdd(featureHandler.Name, featureHandler);
            await SendAppStatusChanged();
        }
    }

    public async Task RemoveFeatureHandler(IEffortlessFeatureHandler featureHandler)
    {
        // Removal goes by name alone, so it removes whatever handler is registered under that
        // name, even if it is a different instance.
        if (_featureDictionary.TryRemove(featureHandler.Name, out _))
        {
            await SendAppStatusChanged();
        }
    }

    public async Task<ConfigurationAppStatus> CreateStatusReport()
    {
        // All reporters are queried concurrently and their status lists are flattened into one
        // array; with no reporters the array is empty.
        var statusCollect = (await Task.WhenAll(StatusReporters.Select(x => x.GetStatusAsync()))).SelectMany(x => x)
            .ToImmutableArray();
        // Only the feature names go into the report, not the handlers.
        var features = FeatureHandlers.Keys.ToImmutableArray();
        return new ConfigurationAppStatus(statusCollect, features);
    }

    public async Task TriggerInitialized()
    {
        // Only the first call flips the flag and sends a report; later calls return without
        // sending.
        if (Initialized)
        {
            return;
        }

        Initialized = true;
        await SendAppStatusChanged();
    }

    private async Task SendAppStatusChanged()
    {
        if (!Initialized)
        {
            return;
        }

        // The report is rebuilt at send time, so it reflects the reporters and features registered
        // at that moment.
        await _messenger.SendAsync(new AppStatusChangedContract.Event(Application, await CreateStatusReport()));
    }
}
