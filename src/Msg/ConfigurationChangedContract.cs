using eMessenger.Contracts;
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Msg;

/// <summary> Notification of a new configuration. </summary>
internal abstract class ConfigurationChangedContract
    : ISendContract<ConfigurationChangedContract, ConfigurationChangedContract.Event>
{
    /// <summary>
    /// The messaging topic of this Contract.
    /// </summary>
    public static string Topic => "EffortlessConfiguration.ConfigurationUnitChanged";

    /// <summary>Notification of a configuration change in a managed application.</summary>
    /// <param name="Descriptor">
    /// The descriptor (origin) of the configuration unit.
    /// </param>
    /// <param name="Change">Updated information from the configuration unit.</param>
    public sealed record Event(
        ConfigurationUnitDescriptor Descriptor,
        ConfigurationUnitEvent Change)
        : ISendRequest<ConfigurationChangedContract, Event>;
}
