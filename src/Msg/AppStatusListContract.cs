using eMessenger.Contracts;

using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Msg;

/// <summary>
/// Contract to collect information about a currently running application.
/// </summary>
internal abstract class AppStatusListContract :
    IAskContract<AppStatusListContract, AppStatusListContract.Request, AppStatusListContract.Response>
{
    /// <summary>
    /// The private constructor means no instance can exist; the type only binds Topic to the
    /// Request and Response types. Request carries no data, so every responder answers the same
    /// query with its own descriptor and status.
    /// </summary>
    private AppStatusListContract()
    {
    }

    /// <summary>
    /// The messaging topic of this Contract.
    /// </summary>
    public static string Topic => "EffortlessConfiguration.AppStatusList";

    /// <summary>
    /// The request for application status information.
    /// </summary>
    public readonly record struct Request() :
        IAskRequest<AppStatusListContract, Request, Response>;

    /// <summary>
    /// An application status information.
    /// </summary>
    /// <param name="Application">The application descriptor.</param>
    /// <param name="Status">The status for the application.</param>
    public sealed record Response(ConfigurationAppDescriptor Application, ConfigurationAppStatus Status);
}
