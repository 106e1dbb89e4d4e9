using eMessenger.Contracts;

namespace CynoDex.Configuration.Msg;

/// <summary>
/// A request to trigger a feature in another running application.
/// </summary>
/// <seealso cref="IConfigurationApplicationProvider.TriggerFeature"/>
/// <seealso cref="IConfigurationUtility.TriggerFeature"/>
internal abstract class AppFeatureTriggerContract
    : IAskContract<AppFeatureTriggerContract,
        AppFeatureTriggerContract.Request,
        AppFeatureTriggerContract.Response>
{
    /// <summary>
    /// The class is abstract with a private constructor, so it is never instantiated; it only
    /// serves as the type argument that ties the Request and Response types to one Topic.
    /// </summary>
    private AppFeatureTriggerContract()
    {
    }

    /// <summary>
    /// The messaging topic of this Contract.
    /// </summary>
    public static string Topic => "EffortlessConfiguration.AppFeatureTrigger";

    /// <summary>
    /// The request type for trigger requests.
    /// </summary>
    /// <param name="Feature">The name of the feature to trigger.</param>
    /// <param name="Parameter">The parameter for the feature.</param>
    public readonly record struct Request(string Feature, string Parameter)
        : IAskRequest<AppFeatureTriggerContract, Request, Response>;

    /// <summary>
    /// Possible results for trigger requests.
    /// </summary>
    public enum ResponseResult
    {
        /// <summary>
        /// The request was successful,
        /// and the application has undertaken the requested action.
        /// </summary>
        Ok,

        /// <summary>
        /// The request was successful, but the application declined
        /// to undertake the requested action.
        /// </summary>
        Error,

        /// <summary>
        /// The application does not support the requested feature.
        /// </summary>
        FeatureNotFound
    }

    /// <summary>
    /// A response to a trigger request.
    /// </summary>
    /// <param name="Result">Information about the status of the request.</param>
    /// <param name="Message">Additional information on the status.</param>
    public sealed record Response(ResponseResult Result, string? Message);

    /// <summary>
    /// Builds the reply for a Feature this application does not handle. For example, "Reset" yields
    /// FeatureNotFound with the message "Feature 'Reset' not found.", and the result is distinct
    /// from Error, which means the feature exists but was declined.
    /// </summary>
    public static Response FeatureNotFoundResult(string featureName)
        => new(ResponseResult.FeatureNotFound, $"Feature '{featureName}' not found.");
}
