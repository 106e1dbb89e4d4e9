/*
 * Client-side handle for one configuration unit; it reads its schema and JSON and writes JSON
 * through requests scoped to the owning app. The handle keeps state between calls: the schema once
 * received, and the JSON last read or successfully written, which is the baseline for merge
 * writes. Each request uses the first response that carries a non-null value and ignores the rest.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Msg;
using CynoDex.Configuration.Schema;

using eMessenger;

using Json.Patch;
using Json.Schema;

using System.Text.Json;
using System.Text.Json.Nodes;

namespace CynoDex.Configuration.Server
{
    internal class RemoteConfigurationUnit : IRemoteConfigurationUnit
    {
        private readonly IMessenger _messenger;
        /// <summary>
        /// Cached once non-null; a null answer is not cached, so the next call asks again.
        /// </summary>
        private JsonSchema? _jsonSchema;
        /// <summary>
        /// This is the baseline for Merge writes. Each read replaces it, so a read that yields
        /// nothing clears it, and each accepted write replaces it.
        /// </summary>
        private JsonNode? _lastReadJson;

        public RemoteConfigurationUnit(ConfigurationUnitDescriptor descriptor, IMessenger messenger)
        {
            _messenger = messenger;
            Descriptor = descriptor;
        }

        public ConfigurationUnitDescriptor Descriptor { get; }

        private string GetScopedTopic(string topic) => Descriptor.Application.CreateScope(topic);

        public async Task<JsonSchema?> GetSchemaAsync()
        {
            if (_jsonSchema != null)
            {
                return _jsonSchema;
            }
            var responseAwaiter = _messenger.AskAsync(GetScopedTopic(ConfigurationSchemaContract.Topic), new ConfigurationSchemaContract.Request(Descriptor.Locator));
            _jsonSchema = await GetFirstNotNullOrDefault(responseAwaiter, response => response.Schema);
            return _jsonSchema;
        }

        public async Task<JsonNode?> GetJsonAsync()
        {
            var responseAwaiter = _messenger.AskAsync(GetScopedTopic(ConfigurationReadContract.Topic), new ConfigurationReadContract.Request(Descriptor.Locator));
            var json = await GetFirstNotNullOrDefault(responseAwaiter, response => response.Json);
            // Stored as a deep clone so edits the caller makes to the returned node leave the
            // baseline unchanged, which Merge needs in order to detect those edits.
            _lastReadJson = json?.DeepClone();
            return json;
        }

        public async Task<ValidationResult> WriteJsonAsync(JsonNode json, WriteJsonStrategy strategy)
        {
            var lastReadJson = _lastReadJson;
            ConfigurationWriteContract.Request request;
            switch (strategy)
            {
                case WriteJsonStrategy.Merge:
                    // Without a baseline, Merge falls back to sending the whole document, exactly
                    // as Replace does.
                    if (lastReadJson is null)
                    {
                        request = new ConfigurationWriteContract.Request(Descriptor.Locator, json);
                    }
                    else
                    {
                        // Builds a JSON Patch from the baseline to the new document. For example,
                        // baseline {"a":1} and json {"a":2} give one replace operation on /a.
                        // Identical documents give no operations, and the write is reported valid
                        // without sending any request.
                        var diff = lastReadJson.CreatePatch(json);
                        if (diff.Operations.Count == 0)
                        {
                            return new ValidationResult(true, "No changes detected");
                        }
                        request = new ConfigurationWriteContract.Request(Descriptor.Locator, diff);
                    }
                    break;
                case WriteJsonStrategy.Replace:
                    request = new ConfigurationWriteContract.Request(Descriptor.Locator, json);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(strategy), strategy, "Unknown strategy");
            }
            var responseAwaiter = _messenger.AskAsync(GetScopedTopic(ConfigurationWriteContract.Topic), request);
            // If no response carries a result, the write counts as invalid instead of throwing.
            var result = await GetFirstNotNullOrDefault(responseAwaiter, response => response.Result) ?? new ValidationResult(false, "No response received");
            if (result.IsValid)
            {
                // Only an accepted write moves the baseline, cloned so that later edits to json
                // are still diffed against it.
                _lastReadJson = json.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// Enumerates responses as they arrive and stops at the first one whose selected value is
        /// non-null; returns null if every value is null or nothing arrives.
        /// </summary>
        private static async Task<TValue?> GetFirstNotNullOrDefault<TIter, TValue>(AwaitableResponse<TIter> responseAwaiter, Func<TIter, TValue?> select)
            where TValue : class
        {
            await foreach (var response in responseAwaiter)
            {
                var value = select(response);
                if (value is not null)
                {
                    return value;
                }
            }
            return default;
        }
    }
}
