/*
 * Defines the ask contract for fetching a configuration unit's JSON schema on a fixed topic. The
 * Request names the unit by its locator, and the Response carries the schema.
 */
using eMessenger.Contracts;
using CynoDex.Configuration.Api;
using Json.Schema;

namespace CynoDex.Configuration.Msg;

internal abstract class ConfigurationSchemaContract
    : IAskContract<ConfigurationSchemaContract, ConfigurationSchemaContract.Request, ConfigurationSchemaContract.Response>
{
    public static string Topic => "EffortlessConfiguration.ConfigurationSchemaRequest";

    public sealed record Request : IAskRequest<ConfigurationSchemaContract, ConfigurationSchemaContract.Request, ConfigurationSchemaContract.Response>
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
        public Response(JsonSchema Schema)
        {
            this.Schema = Schema;
        }

        public JsonSchema Schema { get; init; }
    }
}
