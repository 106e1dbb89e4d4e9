/*
 * Builds descriptors for configuration units from an application locator and a source URI. The
 * unit locator is that URI with its host replaced by the application locator's text, and it is
 * serialized to JSON as a bare string. From always sets ReadOnly to false and sets a physical path
 * only for file URIs. The implicit conversion lets a descriptor be passed wherever a unit locator
 * is expected.
 */
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CynoDex.Configuration.Api;

[JsonConverter(typeof(Converter))]
public readonly record struct ConfigurationUnitLocator(string GlobalId)
{
    class Converter : JsonConverter<ConfigurationUnitLocator>
    {
        public override ConfigurationUnitLocator Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) =>
            reader.GetString() is { } str ? new ConfigurationUnitLocator(str) : throw new SerializationException("Expected string");

        public override void Write(Utf8JsonWriter writer, ConfigurationUnitLocator value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.GlobalId);
    }

}

public record ConfigurationUnitDescriptor(
    ConfigurationUnitLocator Locator,
    ConfigurationAppLocator Application,
    string? PhysicalPath,
    bool ReadOnly)
{
    public static ConfigurationUnitDescriptor From(ConfigurationAppDescriptor application, Uri source)
        => From(application.Locator, source);

    public static ConfigurationUnitDescriptor From(ConfigurationAppLocator instance, Uri source)
    {
        // Putting the application's text in the host makes the same source URI give a distinct
        // locator for each application.
        var uri = new UriBuilder(source) { Host = instance.ToString() }.Uri;
        ConfigurationUnitLocator locator = new(uri.ToString());
        
        
        
        string? path = null;
        // IsFile holds only for the file scheme, so other schemes leave PhysicalPath null.
        if (uri.IsFile)
        {
            // Remember that relative paths should be followed by the consumer of ConfigurationUnitDescriptor.
            path = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);

        }

        return new ConfigurationUnitDescriptor(locator, instance, path, false);
    }
    
    public static implicit operator ConfigurationUnitLocator(ConfigurationUnitDescriptor descriptor) => descriptor.Locator;
}
