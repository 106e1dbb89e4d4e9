// An app host that publishes its settings and features, and a server host that manages it, both on
// one in-process stand-in bus.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Hosting;
using CynoDex.Configuration.Server;
using eMessenger;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The app writes its settings, so it works on a copy in the temp folder.
var root = Directory.CreateTempSubdirectory("econfig-example-").FullName;
// Copies each file from the settings folder next to the executable into the temp root. That root
// is passed to the app as EffortlessKeys.Root.
foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "settings")))
    File.Copy(file, Path.Combine(root, Path.GetFileName(file)));

// Both hosts get a Messenger over this one bus. This is how the server's requests reach the app.
var bus = new MessageBus();
using var app = new HostBuilder()
    .ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
    {
        [EffortlessKeys.AppType] = "Demo",
        [EffortlessKeys.Root] = root,
    }))
    .UseEffortlessConfiguration(setup => setup.OnInit(async registry =>
    {
        // Registers greeting.json as a configuration unit described by the Greeting type.
        await registry.AddJsonFileSource(Path.Combine(root, "greeting.json"), typeof(Greeting));
        // The feature is published under its method name, Shout, which is the name the trigger
        // below uses.
        await registry.AddFeatureHandler(Features.Shout);
    }))
    .ConfigureServices(services => services
        .AddSingleton<IMessenger>(new Messenger(bus))
        .AddSingleton<MessagingContext>()
        .AddAllEffortlessFeatures())
    .Build();
using var server = new HostBuilder()
    .ConfigureServices(services => services
        .AddSingleton<IMessenger>(new Messenger(bus))
        .AddEffortlessServer())
    .Build();

await server.StartAsync();
await app.StartAsync();
var configurationServer = server.Services.GetRequiredService<IEffortlessConfigurationServer>();
Console.WriteLine($"Company from global.json: {app.Services.GetRequiredService<IConfiguration>()["Company"]}");

// Each pair is an app the server found, together with that app's units.
foreach (var (remoteApp, units) in await configurationServer.FetchAllConfigurationAppsAsync())
{
    Console.WriteLine($"App {remoteApp.Descriptor.DisplayName} with {units.Count} units:");
    foreach (var unit in units)
        Console.WriteLine($"  {Path.GetFileName(unit.Descriptor.Locator.GlobalId)}");

    // Single throws unless exactly one unit's id ends with greeting.json.
    var greeting = units.Single(x => x.Descriptor.Locator.GlobalId.EndsWith("greeting.json"));
    var json = (await greeting.GetJsonAsync())!;
    Console.WriteLine($"greeting.json reads {json.ToJsonString()}");
    json["Repeat"] = 3;
    var result = await greeting.WriteJsonAsync(json, WriteJsonStrategy.Merge);
    Console.WriteLine($"Merge of Repeat = 3: valid {result.IsValid}; the file now reads {(await greeting.GetJsonAsync())!.ToJsonString()}");
    // 9 is outside the Range(1, 5) on Greeting.Repeat. The IsValid and Message of the result
    // report how the app judged this write.
    json["Repeat"] = 9;
    result = await greeting.WriteJsonAsync(json, WriteJsonStrategy.Merge);
    Console.WriteLine($"Merge of Repeat = 9: valid {result.IsValid}, {result.Message}");

    Console.WriteLine($"Shout(\"hello\") gives {await remoteApp.Trigger(nameof(Features.Shout), "hello")}");
    // The stop feature shuts down the app's host, and that is what lets WaitForShutdownAsync below
    // return.
    Console.WriteLine($"{LifeCycleStopFeature.Name} gives {await remoteApp.Trigger(LifeCycleStopFeature.Name)}");
}

await app.WaitForShutdownAsync();
Console.WriteLine($"Apps the server knows after the stop: {configurationServer.ConfigurationApps.Count}");
await server.StopAsync();
// Deletes the temp copy, including what the merges above wrote to it.
Directory.Delete(root, recursive: true);

static class Features
{
    /// <summary>
    /// The trigger's argument is the input and the return value is the reply, so "hello" gives
    /// "HELLO!".
    /// </summary>
    public static string Shout(string text) => text.ToUpperInvariant() + "!";
}

/// <summary>
/// Settings type for greeting.json; its attributes describe and limit the values.
/// </summary>
sealed class Greeting
{
    [Description("The words to greet with")]
    [MinLength(1)]
    public required string Text { get; set; }

    [Range(1, 5)]
    public int Repeat { get; set; }
}
