/*
 * Defines the ask contract for listing configuration on a fixed topic. A Request carries an
 * optional Filter and flags asking for units and status. It is answered by a Response holding the
 * application descriptor plus optional units and optional status.
 */
using eMessenger.Contracts;
using CynoDex.Configuration.Api;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace CynoDex.Configuration.Msg;

internal abstract class ConfigurationListContract
    : IAskContract<ConfigurationListContract, ConfigurationListContract.Request, ConfigurationListContract.Response>
{
    /// <summary>
    /// The private constructor keeps code outside this class from deriving from or creating it, so
    /// the type serves only as a contract marker and topic holder.
    /// </summary>
    private ConfigurationListContract()
    {
    }

    public static string Topic => "EffortlessConfiguration.ConfigurationListRequest";

    public record struct Request : IAskRequest<ConfigurationListContract, ConfigurationListContract.Request, ConfigurationListContract.Response>
    {
        /// <param name="GetUnits">If true, will include all units in the response.</param>
        public Request(Filter? Filter = null, bool GetUnits = false, bool GetStatus = false)
        {
            this.Filter = Filter;
            this.GetUnits = GetUnits;
            this.GetStatus = GetStatus;
        }

        /// <summary>
        /// Filter is left out of the JSON when null, so an unfiltered request sends only the two
        /// flags.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Filter? Filter { get; set; }
        public bool GetUnits { get; set; }
        public bool GetStatus { get; set; }
    }


    public sealed record Response
    {
        public Response(
            ConfigurationAppDescriptor Application, 
            ImmutableArray<ConfigurationUnitDescriptor>? Units, 
            ConfigurationAppStatus? Status)
        {
            this.Application = Application;
            this.Units = Units;
            this.Status = Status;
        }

        public ConfigurationAppDescriptor Application { get; init; }
        /// <summary>
        /// Units and Status are omitted from the serialized response when null, leaving only the
        /// application descriptor.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public ImmutableArray<ConfigurationUnitDescriptor>? Units { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public ConfigurationAppStatus? Status { get; init; }

    }

    /// <summary>
    /// The filter's one criterion is an optional unit locator.
    /// </summary>
    public sealed record Filter
    {
        public Filter(
            ConfigurationUnitLocator? UnitLocator = null)
        {
            this.UnitLocator = UnitLocator;
        }

        public ConfigurationUnitLocator? UnitLocator { get; init; }
    }
}
