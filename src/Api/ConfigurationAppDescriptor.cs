using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using eMessenger.Network;

namespace CynoDex.Configuration.Api;

/// <summary>
/// Serialized as a plain JSON string holding the Uid, not as an object.
/// </summary>
[JsonConverter(typeof(Converter))]
public readonly record struct ConfigurationAppLocator(PeerUid Uid)
{
    /// <summary>
    /// Joins the given topic with this app's Uid, giving each app its own topic beside the shared
    /// one.
    /// </summary>
    public string CreateScope(string scope) => Topic.Join(scope, Uid.ToString());

    public override string ToString() => Uid.ToString();

    sealed class Converter : JsonConverter<ConfigurationAppLocator>
    {
        public override ConfigurationAppLocator Read(
            ref System.Text.Json.Utf8JsonReader  reader,
            Type                                 typeToConvert,
            System.Text.Json.JsonSerializerOptions options)
        {
            // GetString throws on non-string tokens. A JSON null is rejected explicitly, because a
            // locator cannot be empty.
            var str = reader.GetString();
            
            if (str is null)
                throw new SerializationException("Expected string");
            
            return new ConfigurationAppLocator(PeerUid.Parse(str));
        }

        public override void Write(
            System.Text.Json.Utf8JsonWriter       writer,
            ConfigurationAppLocator               value,
            System.Text.Json.JsonSerializerOptions options)
            => writer.WriteStringValue(value.Uid.ToString());
    }
}

/// <summary>
/// Holds metadata about the configuration application.
/// </summary>
/// <param name="Locator">
/// The unique identifier of the configuration application.
/// </param>
/// <param name="Type">
/// The type identifier of the configuration application.
/// </param>
/// <param name="Environment">
/// The environment in which the configuration application runs.
/// </param>
/// <param name="Profile">
/// The profile associated with the configuration application.
/// </param>
/// <param name="Version">
/// The version of the configuration application.
/// </param>
/// <param name="Path">
/// The file path to the configuration application.
/// </param>
/// <param name="DisplayName">
/// A human-readable name for the configuration application. If not provided, a default name will be generated.
/// </param>
/// <remarks>
/// Use DisplayName property to get the display name of the application. Don't use GetDisplayNameOrFallback as it is obsolete.
/// </remarks>
public record ConfigurationAppDescriptor
{
    public ConfigurationAppLocator Locator     { get; init; }
    public string                  Type        { get; init; }
    public string                  Environment { get; init; }
    public string                  Profile     { get; init; }
    public string                  Version     { get; init; }
    public string                  Path        { get; init; }
    public string                  DisplayName { get; init; }

    public ConfigurationAppDescriptor(
        ConfigurationAppLocator    locator,
        string                     type,
        string                     environment,
        string                     profile,
        string                     version,
        string                     path,
        string?                    displayName = null)
    {
        Locator     = locator;
        Type        = type;
        Environment = environment;
        Profile     = profile;
        Version     = version;
        Path        = path;
        // With no display name given, the application key is used. For example, type "billing" and
        // environment "prod" give "billing_prod".
        DisplayName = displayName ?? GetApplicationKey();
    }

    [Obsolete("Use 'DisplayName' directly")]
    public string GetDisplayNameOrFallback()
        => DisplayName ?? GetApplicationKey();

    /// <summary>
    /// Profile and Version are not part of the key, so instances that differ only in those share
    /// it.
    /// </summary>
    public string GetApplicationKey() => Type + "_" + Environment;
}
