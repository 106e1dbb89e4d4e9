/*
 * Wraps a built JsonSchema so callers can pass an existing schema, a builder, a builder callback
 * or a CLR type, with the implicit conversions routing each to the matching factory. Types go
 * through FromType, which generates with DefaultValidators.Configuration, so RegisterAll should
 * run first for the custom handlers, refiner and TimeSpan generator to take part.
 */
using Json.Schema;
using Json.Schema.Generation;

namespace CynoDex.Configuration.Schema;

public class EffortlessSchema
{
    public static EffortlessSchema FromSchema(JsonSchema schema) => new(schema);
    public static EffortlessSchema FromSchemaBuilder(JsonSchemaBuilder schemaBuilder) => FromSchema(schemaBuilder.Build());
    public static EffortlessSchema FromSchemaBuilder(Action<JsonSchemaBuilder> schemaBuilderFunc)
    {
        var builder = new JsonSchemaBuilder();
        schemaBuilderFunc(builder);
        return FromSchemaBuilder(builder);
    }
    public static EffortlessSchema FromType(Type type)
    {
        return FromSchemaBuilder(b => b.FromType(type, DefaultValidators.Configuration));
    }

    public static implicit operator EffortlessSchema(Type type) => FromType(type);
    public static implicit operator EffortlessSchema(JsonSchema schema) => FromSchema(schema);
    public static implicit operator EffortlessSchema(JsonSchemaBuilder schemaBuilder) => FromSchemaBuilder(schemaBuilder);

    public JsonSchema Schema { get; }

    private EffortlessSchema(JsonSchema schema)
    {
        Schema = schema;
    }
}
