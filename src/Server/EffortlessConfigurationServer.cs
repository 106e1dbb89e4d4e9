/*
 * Tracks which remote configuration apps are alive and republishes their status and unit changes
 * as .NET events, all over the messenger. ExecuteAsync subscribes to unit-change and app-status
 * broadcasts, then every ten seconds asks all apps for their status and reconciles the answers
 * with _activeApps. HandleAppChanged is the single place that replaces or removes app handles and
 * raises OnAppStatusChanged. FindOrCreateApp also adds handles for the fetch methods, but without
 * raising an event. Every access to _activeApps and the dirty flag happens under _lock, so
 * OnAppStatusChanged handlers run while that lock is held.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Msg;
using eMessenger;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace CynoDex.Configuration.Server
{
    internal class EffortlessConfigurationServer : BackgroundService, IEffortlessConfigurationServer
    {
        private readonly ILogger<EffortlessConfigurationServer> _logger;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Guards _activeApps, the two cache fields, and the Status and MarkedForRemoval values
        /// that this class sets on each handle.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by locator, so it holds at most one handle per app, whatever that app's descriptor
        /// currently is.
        /// </summary>
        private readonly Dictionary<ConfigurationAppLocator, RemoteConfigurationApp> _activeApps = [];
        
        /// <summary>
        /// Set whenever the set of entries changes, so ConfigurationApps rebuilds its snapshot
        /// lazily; it starts true so the first read builds it.
        /// </summary>
        private bool _configurationAppsCacheDirty = true;
        private ImmutableArray<IRemoteConfigurationApp> _cachedConfigurationApps = [];

        public EffortlessConfigurationServer(ILogger<EffortlessConfigurationServer> logger, IMessenger messenger)
        {
            _logger = logger;
            _messenger = messenger;
        }

        public IReadOnlyCollection<IRemoteConfigurationApp> ConfigurationApps
        {
            get
            {
                lock (_lock)
                {
                    if (_configurationAppsCacheDirty)
                    {
                        // Copies the values into an immutable array, so a snapshot already
                        // returned never changes when apps come or go later; readers get the same
                        // instance until the next change.
                        _cachedConfigurationApps = [.. _activeApps.Values];
                        _configurationAppsCacheDirty = false;
                    }
                    return _cachedConfigurationApps;
                }
            }
        }

        public event EventHandler<AppChangedEventArgs>? OnAppStatusChanged;
        public event EventHandler<UnitChangedEventArgs>? OnUnitChanged;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Unit changes are forwarded without taking _lock, because building a unit handle
            // touches no shared state.
            using var regUnitChanged = await _messenger.ListenAsync<ConfigurationChangedContract.Event>(
                ConfigurationChangedContract.Topic, HandleUnitChanged);
            // App status broadcasts go through HandleAppChanged under _lock, the same path the
            // poll below uses, so pushed and polled updates cannot interleave.
            using var regAppChanged = await _messenger.ListenAsync<AppStatusChangedContract.Event>(
                AppStatusChangedContract.Topic,
                notif =>
                {
                    lock (_lock)
                    {
                        HandleAppChanged(notif.Application, notif.Status);
                    }
                });

            List<AppStatusListContract.Response> appStatusResponse = [];
            // The first poll happens after ten seconds. Cancelling stoppingToken ends the loop,
            // and the using declarations then dispose both subscriptions.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    appStatusResponse.Clear();
                    // Responses are gathered before _lock is taken, so the lock is never held
                    // across an await.
                    await foreach (var appStatus in _messenger.AskAsync(new AppStatusListContract.Request()))
                    {
                        appStatusResponse.Add(appStatus);
                    }
                    lock (_lock)
                    {
                        // This is mark-and-sweep: every known app is marked, each app that
                        // answered is unmarked through its own update, and whatever stays marked
                        // is treated as gone. For example, with A and B active and only A
                        // answering, B is removed with a Shutdown status and OnAppStatusChanged
                        // reports it.
                        foreach (var (_, app) in _activeApps)
                        {
                            app.MarkedForRemoval = true;
                        }
                        foreach (var appStatus in appStatusResponse)
                        {
                            var app = HandleAppChanged(appStatus.Application, appStatus.Status);
                            if (app is not null)
                            {
                                app.MarkedForRemoval = false;
                            }
                        }
                        if (_activeApps.Any(x => x.Value.MarkedForRemoval))
                        {
                            // The matches are copied to a list first because HandleAppChanged
                            // removes entries from _activeApps inside the loop.
                            var goneApps = _activeApps.Where(x => x.Value.MarkedForRemoval).ToList();
                            foreach (var (_, app) in goneApps)
                            {
                                HandleAppChanged(app.Descriptor, ConfigurationAppStatus.Shutdown);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed poll is only logged; the loop keeps running and tries again on the
                    // next tick.
                    _logger.LogError(ex, "Failed to fetch app status");
                }
            }
        }

        private void HandleUnitChanged(ConfigurationChangedContract.Event notification)
        {
            // Each notification gets a fresh unit handle, so listeners never share another
            // handle's schema cache or read baseline.
            OnUnitChanged?.Invoke(this, new UnitChangedEventArgs(CreateRemoteUnit(notification.Descriptor), notification.Change));
        }

        /// <summary>
        /// Applies one status report for an app and returns its current handle. On shutdown it
        /// returns the removed handle, or null when the shutdown names an unknown app. Callers must
        /// hold _lock. The event fires only on a real change: a new app, a replaced descriptor, a
        /// differing status or a removal. A repeated identical report raises nothing.
        /// </summary>
        private RemoteConfigurationApp? HandleAppChanged(ConfigurationAppDescriptor application, ConfigurationAppStatus status)
        {
            bool hasChanged = false;
            RemoteConfigurationApp? activeAppHandle;
            if (status.IsShuttingDown)
            {
                if (_activeApps.Remove(application.Locator, out activeAppHandle))
                {
                    _configurationAppsCacheDirty = true;
                    hasChanged = true;
                }
            }
            else if (_activeApps.TryGetValue(application.Locator, out activeAppHandle))
            {
                // The same locator with a different descriptor produces a new handle, so anyone
                // holding the old handle keeps the stale descriptor.
                if (activeAppHandle.Descriptor != application)
                {
                    // Removed first so FindOrCreateApp builds a new handle instead of
                    // returning the old one.
                    _activeApps.Remove(activeAppHandle.Descriptor.Locator);
                    activeAppHandle = FindOrCreateApp(application, status);
                    hasChanged = true;
                }
                else if (activeAppHandle.Status != status)
                {
                    hasChanged = true;
                }
            }
            else
            {
                activeAppHandle = FindOrCreateApp(application, status);
                hasChanged = true;
            }
            // On removal the handle's Status is set to the shutdown status before the event fires,
            // so the detached handle reports it too.
            if (activeAppHandle is not null && hasChanged)
            {
                activeAppHandle.Status = status;
                OnAppStatusChanged?.Invoke(this, new AppChangedEventArgs(activeAppHandle, status));
            }
            return activeAppHandle;
        }

        public async Task<IReadOnlyCollection<ConfigurationAppUnits>> FetchAllConfigurationAppsAsync()
        {
            // Broadcasts the list request to all apps. Apps first seen here are added to
            // _activeApps with an empty status and raise no event until a later status report
            // differs from it.
            var responseCollection = await _messenger.AskAsync(new ConfigurationListContract.Request(GetUnits: true));
            lock (_lock)
            {
                // The lock covers FindOrCreateApp, which may add entries; unit handles are built
                // fresh on every call.
                return
                [
                    .. responseCollection.Select(response => CreateAppUnits(response.Application, response.Units!.Value)),
                ];
            }
        }

        public async Task<ConfigurationAppUnits?> FindAppAsync(ConfigurationAppLocator locator)
        {
            // Asks only within this locator's scope and uses the first response; if nothing
            // answers, the result is null rather than an error.
            var response = await _messenger.AskAsync(locator.CreateScope(ConfigurationListContract.Topic), new ConfigurationListContract.Request(GetUnits: true))
                .FirstOrDefaultResponse();
            if (response is null)
            {
                return null;
            }
            lock (_lock)
            {
                return CreateAppUnits(response.Application, response.Units!.Value);
            }
        }

        /// <summary>
        /// Returns the existing handle for the locator without touching its status or descriptor;
        /// the given status is used only when a new handle is created.
        /// </summary>
        private RemoteConfigurationApp FindOrCreateApp(ConfigurationAppDescriptor descriptor, ConfigurationAppStatus? status = null)
        {
            if (!_activeApps.TryGetValue(descriptor.Locator, out var remoteApp))
            {
                remoteApp = new(descriptor, _messenger, status ?? ConfigurationAppStatus.Empty);
                _activeApps.Add(descriptor.Locator, remoteApp);
                _configurationAppsCacheDirty = true;
            }
            return remoteApp;
        }

        private ConfigurationAppUnits CreateAppUnits(ConfigurationAppDescriptor descriptor, ImmutableArray<ConfigurationUnitDescriptor> units, ConfigurationAppStatus? status = null)
        {
            var appHandle = FindOrCreateApp(descriptor, status);
            var remoteUnits = units.Select(CreateRemoteUnit).ToArray();
            return new ConfigurationAppUnits(appHandle, remoteUnits);
        }

        private RemoteConfigurationUnit CreateRemoteUnit(ConfigurationUnitDescriptor unit)
        {
            return new RemoteConfigurationUnit(unit, _messenger);
        }
    }
}
