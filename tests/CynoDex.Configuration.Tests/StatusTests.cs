/*
 * Covers how an app reports its status on the message bus. It sends a status event after
 * initialization, another whenever a reporter raises TriggerStatusChanged, and a shutdown status
 * on stop. A status list request gathers the bits of all reporters along with the feature names.
 * The test Reporter returns one Warning bit holding its message, or throws while Fails is set.
 * Tests attach a listener before or after the app starts, depending on whether the start-up event
 * should be counted.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Msg;
using eMessenger;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Tests;

public class StatusTests
{
    private sealed class Reporter(string message) : IStatusReporter
    {
        public ConfigurationAppStatusBit Bit { get; } = new(LogLevel.Warning, message);

        public event EventHandler? TriggerStatusChanged;

        public bool Fails { get; set; }

        public void Raise() => TriggerStatusChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The throw sits in a non-async method, so while Fails is set the call itself throws
        /// instead of returning a faulted task.
        /// </summary>
        public Task<IEnumerable<ConfigurationAppStatusBit>> GetStatusAsync() => Fails
            ? throw new InvalidOperationException("No status")
            : Task.FromResult<IEnumerable<ConfigurationAppStatusBit>>([Bit]);
    }

    [Fact]
    public async Task Status_is_sent_after_initialization_on_each_change_and_as_shutdown_on_stop()
    {
        await using var hosts = new Hosts();
        // Listening before the app starts captures the status sent after initialization.
        var events = hosts.Listen<AppStatusChangedContract.Event>(AppStatusChangedContract.Topic);
        var reporter = new Reporter("disk low");
        var app = await hosts.StartApp(services: x => x.AddSingleton<IStatusReporter>(reporter));

        reporter.Raise();
        await app.StopAsync();

        // Three events are expected: initialization, the raise, and the stop. The second holds
        // only the reporter's bit, and the third has the shutdown flag.
        Assert.Equal(3, events.Count);
        Assert.Equal(reporter.Bit, Assert.Single(events[1].Status.Informations));
        Assert.True(events[2].Status.IsShuttingDown);
    }

    [Fact]
    public async Task A_reporter_that_fails_on_a_change_stops_no_later_status()
    {
        await using var hosts = new Hosts();
        var reporter = new Reporter("disk low");
        await hosts.StartApp(services: x => x.AddSingleton<IStatusReporter>(reporter));
        // Listening after start leaves out the start-up status, so only events caused by the
        // raises are counted.
        var events = hosts.Listen<AppStatusChangedContract.Event>(AppStatusChangedContract.Topic);

        reporter.Fails = true;
        // As from a reporter's timer: on a pool thread, with no synchronization context.
        await Task.Run(reporter.Raise);
        reporter.Fails = false;
        reporter.Raise();

        // The failing raise sends nothing, and the next raise still sends its status, so exactly
        // one event arrives.
        Assert.Equal(reporter.Bit, Assert.Single(Assert.Single(events).Status.Informations));
    }

    [Fact]
    public async Task The_report_gathers_every_reporter_and_the_features()
    {
        await using var hosts = new Hosts();
        var (first, second) = (new Reporter("one"), new Reporter("two"));
        await hosts.StartApp(registry => registry.OnInit(x => x.AddFeatureHandler(Echo)),
            services: x => x.AddSingleton<IStatusReporter>(first).AddSingleton<IStatusReporter>(second));

        // One app answers the request, so a single response is expected.
        var status = Assert.Single(await new Messenger(hosts.Bus).AskAsync(new AppStatusListContract.Request())).Status;

        // The bits are ordered by message because the test does not rely on the order in which
        // reporters report.
        Assert.Equal([first.Bit, second.Bit], status.Informations.OrderBy(x => x.Message));
        Assert.Equal("Echo", Assert.Single(status.Features));
    }

    private static string Echo(string input) => input;

    [Fact]
    public async Task Removing_a_reporter_removes_that_one_and_the_other_still_reports()
    {
        await using var hosts = new Hosts();
        var registry = Hosts.Registry(await hosts.StartApp());
        var (first, second) = (new Reporter("one"), new Reporter("two"));
        await registry.AddStatusReporter(first);
        await registry.AddStatusReporter(second);
        // After both reporters are added and the first is removed, the registry lists only the
        // second.
        await registry.RemoveStatusReporter(first);
        var events = hosts.Listen<AppStatusChangedContract.Event>(AppStatusChangedContract.Topic);

        // The removed reporter's raise sends no status, so the single event comes from the second
        // reporter.
        first.Raise();
        second.Raise();

        Assert.Equal([second], registry.StatusReporters);
        Assert.Equal(second.Bit, Assert.Single(Assert.Single(events).Status.Informations));
    }
}
