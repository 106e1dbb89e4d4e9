using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Hosting;
using CynoDex.Configuration.Server;
using eMessenger;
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
    public string Root { get; } = Directory.CreateTempSubdirectory("econfig-tests-").FullName;

    public string WriteFile(string name, string content)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, content);
        return path;
    }

    public async Task<IHost> StartApp(Action<EffortlessSetup>? setup = null,
        Dictionary<string, string?>? config = null, Action<IServiceCollection>? services = null)
    {
        var host = new HostBuilder()
            .ConfigureHostConfiguration(x => x.AddInMemoryCollection(config ?? []))
            .UseEffortlessConfiguration(setup)
            .ConfigureServices(x =>
            {
                x.AddSingleton<IMessenger>(new Messenger(Bus)).AddSingleton<MessagingContext>();
                services?.Invoke(x);
            })
            .Build();
        _hosts.Add(host);
        await host.StartAsync();
        return host;
    }

    public async Task<IEffortlessConfigurationServer> StartServer()
    {
        var host = new HostBuilder()
            .ConfigureServices(x => x.AddSingleton<IMessenger>(new Messenger(Bus)).AddEffortlessServer())
            .Build();
        _hosts.Add(host);
        await host.StartAsync();
        return host.Services.GetRequiredService<IEffortlessConfigurationServer>();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var host in _hosts)
        {
            await host.StopAsync();
            host.Dispose();
        }
        Directory.Delete(Root, recursive: true);
    }
}
