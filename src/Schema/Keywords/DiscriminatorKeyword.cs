/*
 * Defines a "discriminator" schema keyword whose value is an object like {"propertyName": "kind"},
 * read and written by the nested converter and kept in Property. During evaluation it skips
 * non-object instances and fails an object instance that cannot be read as that same shape.
 */
using Json.More;
using Json.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CynoDex.Configuration.Schema.Keywords;

[SchemaKeyword(NAME)]
[JsonConverter(typeof(DiscriminatorKeyword.JsonConverter))]
[SchemaSpecVersion(SpecVersion.Draft6 | SpecVersion.Draft7 | SpecVersion.Draft201909 | SpecVersion.Draft202012 | SpecVersion.DraftNext)]
public sealed class DiscriminatorKeyword : IJsonSchemaKeyword
{
    public const string NAME = "discriminator";

    public DiscriminatorKeyword(string property) => Property = property ?? throw new ArgumentNullException(nameof(property));

    public string Property { get; }

    /// <summary>
    /// The constraint ignores sibling keywords and local constraints; all the work happens in
    /// Evaluator for each instance.
    /// </summary>
    public KeywordConstraint GetConstraint(SchemaConstraint schemaConstraint, ReadOnlySpan<KeywordConstraint> localConstraints, EvaluationContext context)
    {
        return new KeywordConstraint(NAME, Evaluator);
    }

    private void Evaluator(KeywordEvaluation evaluation, EvaluationContext context)
    {
        if (evaluation.LocalInstance.GetSchemaValueType() is not SchemaValueType.Object)
        {
            evaluation.MarkAsSkipped();
            return;
        }

        try
        {
            // Only the shape is tested: unknown members are ignored and a missing propertyName is
            // accepted, so {} passes while {"propertyName": 5} fails because a number cannot be
            // read as a string.
            var _ = JsonSerializer.Deserialize<DiscriminatorJson>(evaluation.LocalInstance);
        }
        catch
        {
            evaluation.Results.Fail(NAME, "Couldn't read discriminator");
        }
    }

    private class DiscriminatorJson
    {
        [JsonPropertyName("propertyName")]
        public string PropertyName { get; set; } = null!;
    }

    internal sealed class JsonConverter : JsonConverter<DiscriminatorKeyword>
    {
        public override DiscriminatorKeyword Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var attr = JsonSerializer.Deserialize<DiscriminatorJson>(ref reader, options);
            // An object without propertyName leaves PropertyName null, so the constructor throws
            // ArgumentNullException.
            return new DiscriminatorKeyword(attr!.PropertyName);
        }

        public override void Write(Utf8JsonWriter writer, DiscriminatorKeyword value, JsonSerializerOptions options)
        {
            // Writes only the value object, {"propertyName": ...}; the schema's converter writes
            // the keyword name before it.
            JsonSerializer.Serialize(writer, new DiscriminatorJson() { PropertyName = value.Property }, options);
        }
    }
}
