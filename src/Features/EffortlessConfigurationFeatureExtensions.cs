using CynoDex.Configuration.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Features;

public static class EffortlessConfigurationFeatureExtensions
{
    ///<summary>
    /// Lambda based feature handler. The name of the lambda method will be used as the name of the feature.
    /// Input (string) can be an optional string used when invoking the feature.
    /// This handler is executed when another service/client invoke the feature.
    /// </summary>
    public static Task AddFeatureHandler(this IEffortlessConfigurationRegistry registry, Func<string, string> handler) =>
        registry.AddFeatureHandler(new LambdaFeature(handler.Method.Name, handler));

    /// <inheritdoc cref="AddFeatureHandler(IEffortlessConfigurationRegistry, Func{string, string})"/>
    public static Task AddFeatureHandler(this IEffortlessConfigurationRegistry registry, Func<string, Task<string>> handler) =>
        registry.AddFeatureHandler(new LambdaFeature(handler.Method.Name, handler));
    
    /// <summary>
    /// Registers both the stop feature and the web address feature.
    /// </summary>
    public static IServiceCollection AddAllEffortlessFeatures(
        this IServiceCollection services
    ) => services.AddEffortlessLifecycleFeatures()
        .AddEffortlessWebHostFeatures();
    
    
    public static IServiceCollection AddEffortlessLifecycleFeatures(
        this IServiceCollection services
    ) => services.AddSingleton<IEffortlessFeatureHandler, LifeCycleStopFeature>();

    /// <summary>
    /// Registered as a hosted service because the addresses are only known after the application
    /// has started.
    /// </summary>
    public static IServiceCollection AddEffortlessWebHostFeatures(
        this IServiceCollection services
    ) => services.AddHostedService<WebHostAddressFeatureLoader>();
}
