/*
 * Base class for configuration sources that checks every write against a JSON schema before the
 * subclass persists it. WriteSettingsFromJson and the interface's ModifySettings both reject
 * read-only sources first. They then validate the candidate node and only afterwards reach the
 * unvalidated write or modify members that subclasses implement. In a modify, validation runs
 * inside the callback passed to the subclass, so the check happens on the node the subclass is
 * about to store.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CynoDex.Configuration.Schema;
using Json.Schema;

namespace CynoDex.Configuration.Configurations;

public abstract class ValidatedConfigurationSource : IEffortlessConfigurationSource
{
    public abstract Uri Source { get; }

    public abstract JsonSchema Schema { get; }

    public abstract Task<JsonNode?> ReadSettingsToJson(CancellationToken cancellationToken = default);

    protected abstract Task WriteSettingsUnvalidated(JsonNode jsonNode, CancellationToken cancellationToken = default);

    protected abstract Task<ModifyResult> ModifySettingsToJsonUnvalidated(Func<JsonNode, ModifyResult> modifyValidated,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Defaults to writable; overriding it to true blocks both WriteSettingsFromJson and
    /// ModifySettings.
    /// </summary>
    public virtual bool ReadOnly => false;

    public async Task<ValidationResult?> WriteSettingsFromJson(JsonNode? jsonNode,
        CancellationToken cancellationToken = default)
    {
        // The checks run in order null, read-only, then schema, and each returns a failed result
        // without writing.
        if (jsonNode is null)
        {
            return new ValidationResult(false, "Invalid JSON");
        }

        if (ReadOnly)
        {
            return ValidationResult.ErrorReadOnly;
        }

        var result = Validate(jsonNode);
        if (!result.IsValid)
        {
            return result;
        }

        await WriteSettingsUnvalidated(jsonNode, cancellationToken);
        // On success the result is ValidationResult.Valid, returned after the write has completed.
        return result;
    }

    protected virtual ValidationResult Validate(JsonNode jsonNode)
    {
        // The List output format yields a flat set of details, each with its own validity.
        var evaluate = Schema.Evaluate(jsonNode,
            new EvaluationOptions { OutputFormat = OutputFormat.List });

        if (evaluate.IsValid)
        {
            return ValidationResult.Valid;
        }

        evaluate.ToList();
        // Only the failing details are serialized to JSON and become the error message.
        var details = evaluate.Details.Where(d => !d.IsValid).ToList();
        return new ValidationResult(false,JsonSerializer.Serialize(details));
    }

    /// <summary>
    /// Reachable only through the interface; a read-only source returns an Error before the
    /// subclass is called.
    /// </summary>
    async Task<ModifyResult> IEffortlessConfigurationSource.ModifySettings(
        Func<JsonNode, ModifyResult> modify, CancellationToken cancellationToken)
    {
        if (ReadOnly)
        {
            return new ModifyResult.Error(ValidationResult.ErrorReadOnly.Message);
        }
        // The wrapped callback applies the caller's change and then validates it, so a schema
        // failure comes back as an Error instead of an Ok node.
        return await ModifySettingsToJsonUnvalidated(oldNode =>
        {
            var modifyResult = modify(oldNode);
            if (modifyResult is not ModifyResult.Ok(var newNode))
            {
                return modifyResult;
            }

            var result = Validate(newNode);
            if (!result.IsValid)
            {
                return new ModifyResult.Error(result.Message);
            }

            return new ModifyResult.Ok(newNode);
        }, cancellationToken);
    }
}
