/*
 * Server-side handle to one remote unit: reads its schema and JSON, and writes JSON using Merge by
 * default, returning the validation result.
 */
using System.Text.Json.Nodes;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Schema;
using Json.Schema;

namespace CynoDex.Configuration.Server;

public interface IRemoteConfigurationUnit
{
    ConfigurationUnitDescriptor Descriptor { get; }
    Task<JsonSchema> GetSchemaAsync();
    Task<JsonNode> GetJsonAsync();
    Task<ValidationResult> WriteJsonAsync(JsonNode json, WriteJsonStrategy strategy = WriteJsonStrategy.Merge);
}

public enum WriteJsonStrategy
{
    Replace,Merge
}
