/*
 * Feature handler that asks the host to shut down when invoked, ignores its input and answers
 * "Ok".
 */
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Features;

public class LifeCycleStopFeature : IEffortlessFeatureHandler
{
    private readonly IHostApplicationLifetime _applicationLifetime;

    public LifeCycleStopFeature(IHostApplicationLifetime applicationLifetime)
    {
        this._applicationLifetime = applicationLifetime;
    }

    /// <summary>
    /// The static Name lets callers refer to the feature without an instance, and the explicit
    /// interface member returns the same value.
    /// </summary>
    public static string Name => "LifeCycle.Stop";
    string IEffortlessFeatureHandler.Name => Name;

    public virtual Task<string> Execute(string input)
    {
        _applicationLifetime.StopApplication();
        return Task.FromResult("Ok");
    }
}
