/*
 * Stores a configuration as a JSON file, either as the whole document or as one nested section
 * selected by Subsection. Reads parse the file, treat an empty file as an empty object, and hand
 * back either the whole node or a copy of the section. A modify opens the file exclusively, runs
 * the callback on that node and, on Ok, splices the result back into the full document. It then
 * truncates the file and rewrites it. Plain writes with a Subsection go through the same modify
 * path, so the rest of the file survives.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CynoDex.Configuration.Api;
using Json.Schema;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Configurations;

public sealed class JsonFileConfigurationSource : ValidatedConfigurationSource
{
    private readonly ILogger<JsonFileConfigurationSource> _logger;
    private readonly string _filePath;

    public override Uri Source { get; }
    public override JsonSchema Schema { get; }

    /// <summary>
    /// A colon-separated path such as "Logging:Level"; when set, reads return only that section and
    /// writes replace only that section.
    /// </summary>
    public string? Subsection { get; set; }

    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Indented output with relaxed escaping, which leaves more characters unescaped than the
    /// default encoder does.
    /// </summary>
    private static readonly JsonWriterOptions JsonWriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = true
    };

    /// <summary>
    /// Trailing commas are tolerated and comments are skipped while parsing, so any comments in the
    /// file are lost on the next rewrite.
    /// </summary>
    private static readonly JsonDocumentOptions JsonDocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    public JsonFileConfigurationSource(ILogger<JsonFileConfigurationSource> logger, string filePath, JsonSchema schema)
    {
        // The path is made absolute first, because the Uri constructor rejects a relative path;
        // Source therefore is a file URI.
        _filePath = Path.GetFullPath(filePath);
        var uri = new Uri(_filePath);
        _logger = logger;
        Source = uri;
        Schema = schema;
    }

    public override Task<JsonNode> ReadSettingsToJson(CancellationToken cancellationToken = default)
    {
        using var fs = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        // Only the relevant part is returned, which is a detached copy when a Subsection is set.
        var (_, node) = ReadJsonCore(fs);
        return Task.FromResult(node);
    }

    protected override async Task WriteSettingsUnvalidated(JsonNode jsonNode, CancellationToken cancellationToken = default)
    {
        if (Subsection != null)
        {
            // The modify callback ignores the old section and returns the new node, so only that
            // section is replaced and the rest of the file is kept.
            _ = await ModifySettingsToJsonUnvalidated(_ => new ModifyResult.Ok(jsonNode), cancellationToken);
        }
        else
        {
            // FileMode.Create truncates the file, so without a Subsection the whole file is
            // replaced by the node.
            using var fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            WriteJsonCore(fs, jsonNode);
        }
    }

    private (JsonNode ParsedJson, JsonNode RelevantJson) ReadJsonCore(FileStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // An empty or newly created file counts as an empty object; with a Subsection the relevant
        // part is a separate empty object.
        if (stream.Length == 0)
        {
            var jsonObject = new JsonObject();
            return (jsonObject, Subsection == null ? jsonObject : new JsonObject());
        }

        var node = JsonNode.Parse(stream, documentOptions: JsonDocumentOptions)!;
        // With a Subsection, the relevant part is a copy of the node at its path (an empty object
        // where the file has none yet); the modify path sets it back under that path.
        return (node, Subsection == null ? node
            : Subsection.Split(':').Aggregate((JsonNode?)node, (parent, key) => parent?[key])?.DeepClone() ?? new JsonObject());
    }

    private void WriteJsonCore(FileStream stream, JsonNode nodeToWrite)
    {
        try
        {
            // Disposing the writer flushes it to the stream; errors are logged and then rethrown
            // to the caller.
            using var writer = new Utf8JsonWriter(stream, JsonWriterOptions);
            nodeToWrite.WriteTo(writer, JsonSerializerOptions);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error writing configuration");
            throw;
        }
    }

    protected override Task<ModifyResult> ModifySettingsToJsonUnvalidated(Func<JsonNode, ModifyResult> modifyValidated, CancellationToken cancellationToken = default)
    {
        // FileShare.None keeps other readers and writers out for the whole read-modify-write
        // sequence.
        using var fs = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var (parsedJson, relevantJson) = ReadJsonCore(fs);
        var modify = modifyValidated(relevantJson);
        // Any non-Ok result is returned as is and the file is left unchanged.
        if (modify is not ModifyResult.Ok(var nodeToWrite))
        {
            return Task.FromResult(modify);
        }

        if (Subsection != null)
        {
            SetValueRecursively(Subsection, parsedJson, nodeToWrite);
            // The full document is written and returned, so the Ok node handed back is the whole
            // file, not just the section.
            nodeToWrite = parsedJson;
        }

        // Truncate existing file
        fs.Seek(0, SeekOrigin.Begin);
        // Without cutting the length to zero, a shorter new document would leave the tail of the
        // old content in the file.
        fs.SetLength(0);

        WriteJsonCore(fs, nodeToWrite);
        return Task.FromResult<ModifyResult>(new ModifyResult.Ok(nodeToWrite));
    }

    private static void SetValueRecursively(string sectionPathKey, JsonNode existingNode, JsonNode nodeToWrite)
    {
        // Splits off only the first key: "A:B:C" gives "A" and "B:C", recursing down to "C", where
        // the node is assigned. Any missing intermediate key gets a new empty object.
        var keys = sectionPathKey.Split(":", 2);
        if (keys is [var firstKey, var remainingKeys])
        {
            if (existingNode[firstKey] is null)
            {
                existingNode[firstKey] = new JsonObject();
            }
            SetValueRecursively(remainingKeys, existingNode[firstKey]!, nodeToWrite);
        }
        else
        {
            existingNode[sectionPathKey] = nodeToWrite;
        }
    }
}
