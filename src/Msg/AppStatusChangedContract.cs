using eMessenger.Contracts;
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Msg;

/// <summary>
/// Notification of a change in application status.
/// </summary>
internal abstract class AppStatusChangedContract
    : ISendContract<AppStatusChangedContract, AppStatusChangedContract.Event>
{
    /// <summary>
    /// The private constructor on an abstract class means no instance can exist; the type acts only
    /// as a contract marker, pairing Topic with the Event record that is sent without any reply.
    /// </summary>
    private AppStatusChangedContract()
    {
    }

    /// <summary>
    /// The messaging topic of this Contract.
    /// </summary>
    public static string Topic => "EffortlessConfiguration.AppStatusChanged";

    /// <summary>
    /// App status event.
    /// </summary>
    /// <param name="Application">The application configuration descriptor.</param>
    /// <param name="Status">The status for the particular application.</param>
    public sealed record Event(ConfigurationAppDescriptor Application, ConfigurationAppStatus Status)
        : ISendRequest<AppStatusChangedContract, Event>;
}
