/*
 * Defines the ask contract for writing a configuration unit on a fixed topic. A Request targets a
 * unit by locator and carries either a JSON Patch to apply or a whole JsonNode to set. The
 * Response returns a ValidationResult.
 */
using Json.Patch;
using eMessenger.Contracts;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace CynoDex.Configuration.Msg;

internal abstract class ConfigurationWriteContract
    : IAskContract<ConfigurationWriteContract, ConfigurationWriteContract.Request, ConfigurationWriteContract.Response>
{
    public static string Topic => "EffortlessConfiguration.ConfigurationWriteRequest";

    public class Request : IAskRequest<ConfigurationWriteContract, ConfigurationWriteContract.Request, ConfigurationWriteContract.Response>
    {
        /// <summary>
        /// Only this private constructor takes both Patch and Set, and it is the one used for JSON
        /// deserialization; public callers must choose one of the two overloads below.
        /// </summary>
        [JsonConstructor]
        private Request(ConfigurationUnitLocator locator, JsonPatch? patch, JsonNode? set)
        {
            Locator = locator;
            Patch = patch;
            Set = set;
        }

        public Request(ConfigurationUnitLocator locator, JsonPatch patch)
            : this(locator, patch, null)
        {
        }

        public Request(ConfigurationUnitLocator locator, JsonNode set)
            : this(locator, null, set)
        {
        }


        public ConfigurationUnitLocator Locator { get; }
        /// <summary>
        /// Whichever of Patch or Set is null is left out of the serialized request.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonPatch? Patch { get; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonNode? Set { get; }
    }


    public record struct Response(ValidationResult Result);
}
