/*
 * Contract for the server side that tracks remote configuration apps. It raises events when an
 * app's status or a unit changes, fetches every app with its units, or finds one app by locator
 * and returns null when none is found.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Msg;
using eMessenger;
using Json.Patch;
using Json.Schema;

namespace CynoDex.Configuration.Server;

public interface IEffortlessConfigurationServer
{
    event EventHandler<AppChangedEventArgs>? OnAppStatusChanged;
    event EventHandler<UnitChangedEventArgs>? OnUnitChanged;
    IReadOnlyCollection<IRemoteConfigurationApp> ConfigurationApps { get; }

    Task<IReadOnlyCollection<ConfigurationAppUnits>> FetchAllConfigurationAppsAsync();
    
    Task<ConfigurationAppUnits?> FindAppAsync(ConfigurationAppLocator locator);
}
