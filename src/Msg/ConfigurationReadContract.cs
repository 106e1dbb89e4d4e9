/*
 * Defines the ask contract for reading one configuration unit on a fixed topic. The Request names
 * the unit by its locator, and the Response returns the unit's content as a JsonNode.
 */
using eMessenger.Contracts;
using CynoDex.Configuration.Api;
using System.Text.Json.Nodes;

namespace CynoDex.Configuration.Msg;

internal abstract class ConfigurationReadContract
    : IAskContract<ConfigurationReadContract, ConfigurationReadContract.Request, ConfigurationReadContract.Response>
{
    public static string Topic => "EffortlessConfiguration.ConfigurationReadRequest";

    public sealed record Request : IAskRequest<ConfigurationReadContract, ConfigurationReadContract.Request, ConfigurationReadContract.Response>
    {
        public Request(ConfigurationUnitLocator Locator)
        {
            this.Locator = Locator;
        }

        /// <summary>
        /// The locator can only be supplied through the constructor, since the record has no
        /// parameterless form.
        /// </summary>
        public ConfigurationUnitLocator Locator { get; init; }
    }


    public sealed record Response
    {
        public Response(JsonNode Json)
        {
            this.Json = Json;
        }

        public JsonNode Json { get; init; }
    }
}
