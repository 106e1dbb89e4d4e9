/*
 * Loads the appsettings JSON schema from an embedded resource on first access and keeps it in a
 * static field for later calls.
 */
using Json.Schema;
using System.Reflection;

namespace CynoDex.Configuration.Schema;

public static class WellKnownSchemas
{
    private static JsonSchema? _appsettings;
    public static JsonSchema Appsettings { get => _appsettings ?? (_appsettings = LoadFromResources("schema.appsettings.json")); }

    private static JsonSchema LoadFromResources(string resourceName)
    {
        var assembly = typeof(WellKnownSchemas).Assembly;
        // The embedded resource must be named with this prefix, e.g.
        // "CynoDex.Configuration.Resources.schema.appsettings.json".
        using var stream = assembly.GetManifestResourceStream($"CynoDex.Configuration.Resources.{resourceName}");
        if (stream == null)
        {
            throw new InvalidOperationException($"Could not find resource {resourceName}");
        }
        // Blocks on the asynchronous parse, so a parse error surfaces wrapped in an
        // AggregateException thrown by Result.
        return JsonSchema.FromStream(stream).AsTask().Result;
    }
}
