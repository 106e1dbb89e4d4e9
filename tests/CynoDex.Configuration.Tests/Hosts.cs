/*
 * Test helper that builds and starts app and server hosts the way example/Program.cs does, so that
 * tests talk to them through the shared Bus. Each host is put in _hosts as soon as it is built.
 * DisposeAsync works through that list in build order and then deletes Root, which removes every
 * file written with WriteFile. StartApp passes each of its optional arguments into the host
 * builder. StartServer does not return until the new server reports that it tracks an app.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Hosting;
using CynoDex.Configuration.Msg;
using CynoDex.Configuration.Server;
using eMessenger;
using eMessenger.Network;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Tests;

/// <summary>
/// App and server hosts wired as a program wires them, on one stand-in bus, with a temp folder
/// for their files. Disposing stops the hosts and deletes the folder.
/// </summary>
public sealed class Hosts : IAsyncDisposable
{
    private readonly List<IHost> _hosts = [];

    public MessageBus Bus { get; } = new();
    /// <summary>
    /// Each Hosts instance gets a new temp folder, so tests that run at the same time never share
    /// files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("econfig-tests-").FullName;

    public string WriteFile(string name, string content)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, content);
        return path;
    }

    public async Task<IHost> StartApp(Action<EffortlessSetup>? setup = null,
        Dictionary<string, string?>? config = null, Action<IServiceCollection>? services = null,
        Action<IHostBuilder>? build = null)
    {
        // When no config is given, an empty collection is used, so the host sees no extra keys.
        var builder = new HostBuilder()
            .ConfigureHostConfiguration(x => x.AddInMemoryCollection(config ?? []))
            .UseEffortlessConfiguration(setup)
            .ConfigureServices(x =>
            {
                x.AddSingleton<IMessenger>(new Messenger(Bus)).AddSingleton<MessagingContext>();
                services?.Invoke(x);
            });
        // This runs after the library's own calls, so a test can layer changes such as
        // ConfigureWebHost on top of them.
        build?.Invoke(builder);
        var host = builder.Build();
        // The host is stored before StartAsync, so a host whose start throws is still stopped and
        // disposed by DisposeAsync.
        _hosts.Add(host);
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Collects what is sent on the topic from now on.
    /// </summary>
    public List<TEvent> Listen<TEvent>(string topic)
    {
        var events = new List<TEvent>();
        // The returned token is dropped, so the listener stays on the bus for as long as the bus
        // lives.
        _ = new Messenger(Bus).ListenAsync<TEvent>(topic, x =>
        {
            // The lock is there because the list is filled from inside the bus's Send calls, which
            // may run on the host's threads while the test reads it.
            lock (events) events.Add(x);
        });
        return events;
    }

    public async Task<IEffortlessConfigurationServer> StartServer()
    {
        var host = new HostBuilder()
            .ConfigureServices(x => x.AddSingleton<IMessenger>(new Messenger(Bus)).AddEffortlessServer())
            .Build();
        _hosts.Add(host);
        await host.StartAsync();
        var server = host.Services.GetRequiredService<IEffortlessConfigurationServer>();

        // The server starts listening in the background: a probe app is sent until it is tracked.
        var messenger = new Messenger(Bus);
        // A descriptor with a new peer id, so the probe cannot be mistaken for any real app.
        var probe = new ConfigurationAppDescriptor(new(new PeerUid(Guid.NewGuid())), "Probe", "Test", "default", "1", "/");
        // Sends up to 500 times, 10 ms apart, which is about five seconds. If the server never
        // counts an app in that time, the method goes on without failing.
        for (var i = 0; i < 500 && server.ConfigurationApps.Count == 0; i++)
        {
            await messenger.SendAsync(new AppStatusChangedContract.Event(probe, ConfigurationAppStatus.Empty));
            await Task.Delay(10);
        }
        // Once the server tracks the probe, the probe announces a Shutdown status.
        await messenger.SendAsync(new AppStatusChangedContract.Event(probe, ConfigurationAppStatus.Shutdown));
        return server;
    }

    public static IEffortlessConfigurationRegistry Registry(IHost app)
        => app.Services.GetRequiredService<IEffortlessConfigurationRegistry>();

    public async ValueTask DisposeAsync()
    {
        foreach (var host in _hosts)
        {
            await host.StopAsync();
            host.Dispose();
        }
        // Runs after every host has stopped, so no host is still using the folder when it is
        // deleted.
        Directory.Delete(Root, recursive: true);
    }
}
