/*
 * Closed by the private constructor to Ok carrying a node or Error carrying a message.
 */
using System.Text.Json.Nodes;

namespace CynoDex.Configuration.Configurations;

public record ModifyResult
{
    private ModifyResult()
    {
    }

    public sealed record Ok(JsonNode Node) : ModifyResult;
    public sealed record Error(string Message) : ModifyResult;
}
