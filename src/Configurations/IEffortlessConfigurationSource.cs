/*
 * Describes a configuration store addressed by a Uri, with a JsonSchema and a read-only flag, that
 * reads its settings as a JSON node and writes a node back with validation. The default
 * ModifySettings chains these steps: read, transform, then write.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Schema;
using Json.Schema;

namespace CynoDex.Configuration.Configurations;

public interface IEffortlessConfigurationSource
{
    Uri Source { get; }
    JsonSchema Schema { get; }
    bool ReadOnly { get; }


    Task<JsonNode> ReadSettingsToJson(CancellationToken cancellationToken = default);

    Task<ValidationResult> WriteSettingsFromJson(JsonNode json, CancellationToken cancellationToken = default);

    public async Task<ModifyResult> ModifySettings(Func<JsonNode, ModifyResult> modify,
        CancellationToken cancellationToken = default)
    {
        JsonNode? newJson = null;
        JsonNode currentJson = await ReadSettingsToJson(cancellationToken);
        var modifyResult = modify(currentJson);
        if (modifyResult is ModifyResult.Ok(var ok))
        {
            newJson = ok;
        }
        else
        {
            // A non-Ok result from the callback is returned as is, and nothing is written.
            return modifyResult;
        }

        var writeResult = await WriteSettingsFromJson(newJson!, cancellationToken);
        // A write that fails validation becomes an Error with the validation message, even though
        // the callback succeeded.
        return writeResult.IsValid ? new ModifyResult.Ok(newJson) : new ModifyResult.Error(writeResult.Message);
    }
}
