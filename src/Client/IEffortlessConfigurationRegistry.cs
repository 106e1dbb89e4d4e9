/*
 * Describes the client-side registry of one application: its descriptor, source factory, display
 * name and folders, plus the local units, status reporters and feature handlers it currently
 * holds. Each of these three collections has async add and remove methods.
 */
using System.Collections.Immutable;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Features;

namespace CynoDex.Configuration.Client;

public interface IEffortlessConfigurationRegistry
{
    ConfigurationAppDescriptor Application { get; }
    ConfigurationSourceFactory Factory { get; }
    string DisplayName { get; }

    DirectoryInfo AppConfigFolder { get; }

    DirectoryInfo ConfigRootFolder { get; }

    IReadOnlyDictionary<ConfigurationUnitLocator, LocalConfigurationUnit> LocalConfigurationUnits { get; }
    IReadOnlyCollection<IStatusReporter> StatusReporters { get; }
    IReadOnlyDictionary<string, IEffortlessFeatureHandler> FeatureHandlers { get; }

    /// <summary>
    /// RemoveConfigurationUnitAsync takes the returned locator to remove the unit later.
    /// </summary>
    Task<ConfigurationUnitLocator> AddConfigurationUnitAsync(IEffortlessConfigurationSource unit);
    Task RemoveConfigurationUnitAsync(ConfigurationUnitLocator locator);
    Task AddStatusReporter(IStatusReporter statusReporter);
    Task RemoveStatusReporter(IStatusReporter statusReporter);
    Task AddFeatureHandler(IEffortlessFeatureHandler featureHandler);
    Task RemoveFeatureHandler(IEffortlessFeatureHandler featureHandler);
}
