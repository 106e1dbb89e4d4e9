/*
 * Tests feature handlers. Each trigger is sent as an AppFeatureTriggerContract request with the
 * argument "hi", and the Message of the reply is what the handler returned. Covers handlers made
 * from methods, the lifecycle stop feature, how WebHostAddressFeature formats addresses, and an
 * ASP.NET Core host that gets that feature once it has started.
 */
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Msg;
using eMessenger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Tests;

public class FeatureTests
{
    private static string Echo(string input) => input + "!";

    private static async Task<string> EchoAsync(string input)
    {
        // Yield makes the handler finish asynchronously, so the path for a Task result is really
        // exercised.
        await Task.Yield();
        return input + "?";
    }

    private static async Task<AppFeatureTriggerContract.Response> Trigger(Hosts hosts, string feature) =>
        Assert.Single(await new Messenger(hosts.Bus).AskAsync(new AppFeatureTriggerContract.Request(feature, "hi")));

    [Fact]
    public async Task Lambda_handlers_answer_under_their_method_names()
    {
        await using var hosts = new Hosts();
        await hosts.StartApp(setup => setup.OnInit(async registry =>
        {
            await registry.AddFeatureHandler(Echo);
            await registry.AddFeatureHandler(EchoAsync);
        }));

        Assert.Equal("hi!", (await Trigger(hosts, "Echo")).Message);
        Assert.Equal("hi?", (await Trigger(hosts, "EchoAsync")).Message);
    }

    [Fact]
    public async Task The_lifecycle_stop_feature_stops_the_host()
    {
        await using var hosts = new Hosts();
        var app = await hosts.StartApp(services: x => x.AddEffortlessLifecycleFeatures());

        Assert.Equal("Ok", (await Trigger(hosts, LifeCycleStopFeature.Name)).Message);
        // The ten-second limit turns a host that never stops into a failed test rather than a
        // hang.
        await app.WaitForShutdownAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Web_host_addresses_show_the_machine_for_wildcard_and_local_hosts_and_http_for_other_schemes()
    {
        // The feature reads its addresses from this function, so no server is needed.
        var feature = new WebHostAddressFeature(() =>
            ["http://localhost:5000", "https://0.0.0.0:5001", "http://[::]:5002", "net.tcp://example.com:5003", "not a uri"]);

        var machine = Environment.MachineName;
        Assert.Equal($"http://{machine}:5000/,https://{machine}:5001/,http://{machine}:5002/,http://example.com:5003/,not a uri",
            await feature.Execute(""));
    }

    [Fact]
    public async Task An_ASP_NET_Core_app_answers_WebHostAddress_with_its_address()
    {
        await using var hosts = new Hosts();
        // Port 0 lets Kestrel choose a free port, which is then read from the server below.
        var app = await hosts.StartApp(services: x => x.AddAllEffortlessFeatures(), build: x => x.ConfigureWebHost(web => web
            .UseKestrel().UseUrls("http://127.0.0.1:0").Configure(_ => { })));
        var registry = Hosts.Registry(app);
        // The feature is added once the host has started.
        for (var i = 0; i < 500 && !registry.FeatureHandlers.ContainsKey(WebHostAddressFeature.Name); i++)
            await Task.Delay(20);

        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        Assert.StartsWith("http://127.0.0.1:", address);
        Assert.Equal(address + "/", (await Trigger(hosts, WebHostAddressFeature.Name)).Message);
        // AddAllEffortlessFeatures also registered the stop feature.
        Assert.Contains(LifeCycleStopFeature.Name, registry.FeatureHandlers.Keys);
    }
}
