/*
 * Covers how the configuration server tracks apps over the message bus, using the Hosts helper to
 * start servers and apps. StartApp gives each app one unit, an empty "{}" file with an empty
 * schema, and two feature handlers: Echo appends "!" and Fail throws. Events attaches a list to
 * OnAppStatusChanged, so tests can check the order in which apps were added, changed or dropped.
 * The tests cover start and shutdown, polling that drops an app which stops answering, fetching
 * apps and finding one by locator, triggering features, and notices for added, written and removed
 * units.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Msg;
using CynoDex.Configuration.Server;
using eMessenger.Network;
using Json.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Tests;

public class ServerTests
{
    /// <summary>
    /// The appended "!" lets a test tell the handler's output apart from its input.
    /// </summary>
    private static string Echo(string input) => input + "!";

    /// <summary>
    /// The message "broken " plus the input is what a caller of Trigger sees as the exception
    /// message.
    /// </summary>
    private static string Fail(string input) => throw new InvalidOperationException("broken " + input);

    private static Task<IHost> StartApp(Hosts hosts, string name, Action<IServiceCollection>? services = null)
    {
        var file = hosts.WriteFile(name + ".json", "{}");
        return hosts.StartApp(setup => setup.OnInit(async registry =>
        {
            // JsonSchema.Empty accepts any document, so this unit never refuses a write.
            await registry.AddJsonFileSource(file, JsonSchema.Empty);
            await registry.AddFeatureHandler(Echo);
            await registry.AddFeatureHandler(Fail);
        }), services: services);
    }

    private static List<AppChangedEventArgs> Events(IEffortlessConfigurationServer server)
    {
        var events = new List<AppChangedEventArgs>();
        // The list records events in the order they are raised and sees only those raised after
        // this subscription.
        server.OnAppStatusChanged += (_, x) => events.Add(x);
        return events;
    }

    [Fact]
    public async Task The_server_tracks_an_app_from_its_status_and_drops_it_at_shutdown()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var events = Events(server);

        var app = await StartApp(hosts, "app");
        var tracked = Assert.Single(server.ConfigurationApps);
        await app.StopAsync();

        // The tracked app's descriptor is the same one that the app's own registry holds.
        Assert.Equal(Hosts.Registry(app).Application, tracked.Descriptor);
        Assert.Empty(server.ConfigurationApps);
        // Two events are expected: one without the shutdown flag when the app starts, and one with
        // it at shutdown.
        Assert.Equal([false, true], events.Select(x => x.IsShuttingDown));
    }

    /// <summary>
    /// The message can be changed during a test, and Raise fires TriggerStatusChanged so the app
    /// sends a new status.
    /// </summary>
    private sealed class Reporter : IStatusReporter
    {
        public string Message { get; set; } = "fine";

        public event EventHandler? TriggerStatusChanged;

        public void Raise() => TriggerStatusChanged?.Invoke(this, EventArgs.Empty);

        public Task<IEnumerable<ConfigurationAppStatusBit>> GetStatusAsync() =>
            Task.FromResult<IEnumerable<ConfigurationAppStatusBit>>([new(LogLevel.Information, Message)]);
    }

    [Fact]
    public async Task A_poll_raises_no_event_for_an_unchanged_app_and_drops_one_that_stopped_answering()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var reporter = new Reporter();
        var stays = await StartApp(hosts, "stays", x => x.AddSingleton<IStatusReporter>(reporter));
        var silent = await StartApp(hosts, "silent");
        // Subscribing after both apps have started leaves out their start-up events, so only the
        // drop and the later change are recorded.
        var events = Events(server);
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // server's event handler.
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        server.OnAppStatusChanged += (_, x) =>
        {
            if (x.IsShuttingDown) dropped.TrySetResult();
        };

        // The silent app stops answering without a shutdown notice; the poll comes within 10 seconds.
        await silent.Services.GetServices<IHostedService>().OfType<MessengerListenerService>().Single().StopAsync(default);
        // The 30-second limit leaves a margin over the 10-second poll.
        await dropped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A new message followed by Raise gives the app that stays a real change to report.
        reporter.Message = "changed";
        reporter.Raise();

        Assert.Equal(Hosts.Registry(stays).Application, Assert.Single(server.ConfigurationApps).Descriptor);
        // Exactly two events are expected: the silent app dropped with the shutdown flag, then the
        // change of the app that stays. Polls of the unchanged app add nothing.
        Assert.Equal([(Hosts.Registry(silent).Application, true), (Hosts.Registry(stays).Application, false)],
            events.Select(x => (x.App.Descriptor, x.IsShuttingDown)));
    }

    [Fact]
    public async Task The_server_fetches_every_app_and_finds_one_by_its_locator()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var first = Hosts.Registry(await StartApp(hosts, "first"));
        await StartApp(hosts, "second");

        var all = await server.FetchAllConfigurationAppsAsync();
        var found = await server.FindAppAsync(first.Application.Locator);
        // A fresh random PeerUid matches no app, so FindAppAsync returns null.
        var nobody = await server.FindAppAsync(new ConfigurationAppLocator(new PeerUid(Guid.NewGuid())));

        Assert.Equal(2, all.Count);
        Assert.All(all, x => Assert.Single(x.Units));
        Assert.Equal(first.Application, found!.Application.Descriptor);
        // The found app's single unit has the locator that its registry holds locally.
        Assert.Equal(first.LocalConfigurationUnits.Keys.Single(), Assert.Single(found.Units).Descriptor.Locator);
        Assert.Null(nobody);
    }

    [Fact]
    public async Task A_remote_app_lists_its_units_and_triggers_a_feature()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var registry = Hosts.Registry(await StartApp(hosts, "app"));
        var app = Assert.Single(server.ConfigurationApps);

        var units = await app.FetchConfigurationUnitsAsync();

        Assert.Equal(registry.LocalConfigurationUnits.Keys.Single(), Assert.Single(units).Descriptor.Locator);
        // "hi" comes back as "hi!" through the remote call to Echo.
        Assert.Equal("hi!", await app.Trigger("Echo", "hi"));
    }

    [Fact]
    public async Task Trigger_throws_the_remote_message_of_a_failing_or_unknown_feature_and_tells_of_no_response()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var host = await StartApp(hosts, "app");
        var app = Assert.Single(server.ConfigurationApps);

        // xUnit's ThrowsAsync requires the exact type, so the remote failure arrives as a plain
        // Exception that carries the handler's message.
        Assert.Equal("broken hi", (await Assert.ThrowsAsync<Exception>(() => app.Trigger("Fail", "hi"))).Message);
        // An unknown feature name also arrives as a plain Exception, with a not-found message.
        Assert.Equal("Feature 'Nope' not found.", (await Assert.ThrowsAsync<Exception>(() => app.Trigger("Nope"))).Message);
        await host.StopAsync();
        // Once the app's host has stopped, Trigger returns "No response" instead of throwing.
        Assert.Equal("No response", await app.Trigger("Echo", "hi"));
    }

    [Fact]
    public async Task Added_written_and_removed_units_reach_the_server()
    {
        await using var hosts = new Hosts();
        var server = await hosts.StartServer();
        var changes = new List<UnitChangedEventArgs>();
        server.OnUnitChanged += (_, x) => changes.Add(x);
        // The app starts with no init callback, so its only unit is the one this test adds.
        var registry = Hosts.Registry(await hosts.StartApp());

        var locator = await registry.AddJsonFileSource(hosts.WriteFile("unit.json", "{}"), JsonSchema.Empty);
        // The unit is taken from the Added notice, so the write goes through the server's view of
        // the unit.
        await changes[0].Unit.WriteJsonAsync(new System.Text.Json.Nodes.JsonObject { ["A"] = 1 });
        await registry.RemoveConfigurationUnitAsync(locator);

        // The notices arrive in order Added, Written, Removed, and each one carries the locator
        // returned by AddJsonFileSource.
        Assert.Equal([ConfigurationUnitEvent.Added, ConfigurationUnitEvent.Written, ConfigurationUnitEvent.Removed],
            changes.Select(x => x.Change));
        Assert.All(changes, x => Assert.Equal(locator, x.Unit.Descriptor.Locator));
    }
}
