/*
 * Client-side handle for one remote configuration app; it sends its requests on topics scoped by
 * the app's locator. The server owns Status and MarkedForRemoval and updates them while
 * reconciling; the handle itself only talks to the messenger.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Msg;

using eMessenger;

namespace CynoDex.Configuration.Server
{
    internal class RemoteConfigurationApp : IRemoteConfigurationApp
    {
        private readonly IMessenger _messenger;

        public RemoteConfigurationApp(ConfigurationAppDescriptor descriptor, IMessenger messenger, ConfigurationAppStatus status)
        {
            _messenger = messenger;
            Descriptor = descriptor;
            Status = status;
            MarkedForRemoval = false;
        }

        public ConfigurationAppDescriptor Descriptor { get; }

        public ConfigurationAppStatus Status { get; internal set; }

        /// <summary>
        /// Set and cleared by the server's poll sweep; an app still marked after a poll is removed.
        /// </summary>
        internal bool MarkedForRemoval { get; set; }

        private string GetScopedTopic(string topic) => Descriptor.Locator.CreateScope(topic);

        public async Task<IReadOnlyCollection<IRemoteConfigurationUnit>> FetchConfigurationUnitsAsync()
        {
            // Every response to the scoped request is flattened into one array, and each unit gets
            // a new handle.
            var responseCollection = await _messenger.AskAsync(GetScopedTopic(ConfigurationListContract.Topic), new ConfigurationListContract.Request(GetUnits: true));
            var remoteUnits = responseCollection.SelectMany(response => response.Units!.Value)
                .Select(unit => new RemoteConfigurationUnit(unit, _messenger))
                .ToArray();
            return remoteUnits;
        }

        public async Task<string> Trigger(string feature, string? parameter = null)
        {
            var results = await _messenger.AskAsync(GetScopedTopic(AppFeatureTriggerContract.Topic), new AppFeatureTriggerContract.Request(
                Feature: feature,
                Parameter: parameter));
            // Only the first response counts. No response yields the text "No response", Ok
            // returns its message, and Error or FeatureNotFound throw with the message. Any other
            // result is formatted as text instead of thrown.
            var result = results.FirstOrDefault();
            return result switch
            {
                null => "No response",
                { Result: AppFeatureTriggerContract.ResponseResult.Ok } => result.Message,
                { Result: AppFeatureTriggerContract.ResponseResult.Error } => throw new Exception(result.Message),
                { Result: AppFeatureTriggerContract.ResponseResult.FeatureNotFound } => throw new Exception(result.Message),
                _ => FormatUnknwon(result),
            };
            static string FormatUnknwon(AppFeatureTriggerContract.Response unkown) => $"Unknown response '{unkown.Result}': {unkown.Message}";
        }
    }
}
