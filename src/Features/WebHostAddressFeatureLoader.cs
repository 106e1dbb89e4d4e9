/*
 * Hosted service that waits until the host reports it has started, then uses reflection to find
 * the ASP.NET Core server and registers a WebHostAddressFeature bound to the server's address
 * list. Types are looked up by assembly-qualified name, so no compile-time reference to the
 * hosting assemblies is needed. If any type, service, feature or property cannot be found, it
 * returns without registering anything.
 */
using System.Threading;
using System.Threading.Tasks;
using CynoDex.Configuration.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Features;
/// <summary>
/// Service that waits for application to start before adding a <see cref="WebHostAddressFeature"/> if the <see cref="IHost"/> is capable of resolving urls (for example a asp.net core app)
/// </summary>
internal class WebHostAddressFeatureLoader : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly IEffortlessConfigurationRegistry _registry;
    private Task _startCompleteTask;
    public WebHostAddressFeatureLoader(IServiceProvider services, IHostApplicationLifetime hostApplicationLifetime, IEffortlessConfigurationRegistry registry)
    {
        _services = services;
        // The completion source is signalled from the ApplicationStarted callback, and running
        // continuations asynchronously keeps ExecuteAsync from resuming inside that callback.
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        hostApplicationLifetime.ApplicationStarted.Register(() => completionSource.TrySetResult());
        _startCompleteTask = completionSource.Task;
        _registry = registry;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The field is cleared after the first wait, so a second run of ExecuteAsync returns at
        // once instead of registering the feature again.
        if (_startCompleteTask is null)
        {
            return;
        }

        await _startCompleteTask;
        _startCompleteTask = null;
        var serverType = System.Type.GetType("Microsoft.AspNetCore.Hosting.Server.IServer, Microsoft.AspNetCore.Hosting.Server.Abstractions");
        if (serverType is null)
        {
            return;
        }
            
        var serverInstance = _services.GetService(serverType);
        if (serverInstance is null)
        {
            return;
        }

        // Features is read through reflection on IServer because the concrete type of the server
        // instance is not known.
        var serverFeatures = serverType.GetProperty("Features")?.GetValue(serverInstance);
        if (serverFeatures is null)
        {
            return;
        }


        var serverFeaturesType = System.Type.GetType("Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature, Microsoft.AspNetCore.Hosting.Server.Abstractions");
        if (serverFeaturesType is null)
        {
            return;
        }
        var featureCollectionType = System.Type.GetType("Microsoft.AspNetCore.Http.Features.IFeatureCollection, Microsoft.Extensions.Features");
        
        // get_Item is the indexer getter of IFeatureCollection, and invoking it with the
        // IServerAddressesFeature type fetches that feature from the server's collection.
        var serverAddressesFeature = featureCollectionType?
            .GetMethod("get_Item")?
            .Invoke(serverFeatures, [serverFeaturesType]);
        if (serverAddressesFeature is null)
        {
            return;
        }

        // Binding the Addresses getter to the feature instance gives a delegate that returns the
        // current address list each time the handler runs.
        var getAddresesMethod = serverFeaturesType.GetProperty("Addresses")
            ?.GetGetMethod()
            ?.CreateDelegate<Func<ICollection<string>>>(serverAddressesFeature);

        if (getAddresesMethod is null)
        {
            return;
        }
        await _registry.AddFeatureHandler(new WebHostAddressFeature(getAddresesMethod));
    }
}
