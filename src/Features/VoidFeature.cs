/*
 * Singleton no-op handler with an empty name, whose Execute always yields a null result.
 */
namespace CynoDex.Configuration.Features;
internal class VoidFeature : IEffortlessFeatureHandler
{
    public static readonly VoidFeature Instance = new VoidFeature();
    private VoidFeature() { }

    public string Name => "";
    public Task<string?> Execute(string input) => Task.FromResult<string?>(null);
}
