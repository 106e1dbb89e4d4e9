/*
 * Lets a JSON Patch drive the source's read-modify-write cycle. The patch is applied to the
 * current settings node, a failed patch becomes an Error carrying its message, and a successful
 * one becomes an Ok holding the patched node to write back.
 */
using System.Text.Json.Nodes;
using System.Threading;
using Json.Patch;
using Json.Schema;

namespace CynoDex.Configuration.Configurations;

public static class EffortlessConfigurationSourceExtensions
{
    public static async Task<ModifyResult> ModifySettings(this IEffortlessConfigurationSource source,
        JsonPatch patch, CancellationToken cancellationToken = default)
    {
        return await source.ModifySettings(node =>
        {
            PatchResult patchResult = patch.Apply(node);
            if (!patchResult.IsSuccess)
            {
                return new ModifyResult.Error(patchResult.Error);
            }

            return new ModifyResult.Ok(patchResult.Result);
        }, cancellationToken);
    }
}
