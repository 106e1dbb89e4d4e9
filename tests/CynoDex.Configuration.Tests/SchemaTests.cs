/*
 * Checks the JSON schemas that EffortlessSchema produces: keywords mapped from data-annotation
 * attributes on a class, the humantimespan format for TimeSpan, schemas built from a builder, the
 * well-known appsettings schema, and a custom discriminator keyword. The static constructor forces
 * HostBuilderExtensions' type initializer to run first, so the handlers it registers are active
 * before any test evaluates or serializes a schema. Most tests go through plain JSON nodes so they
 * can read keywords by name.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CynoDex.Configuration.Hosting;
using CynoDex.Configuration.Schema;
using CynoDex.Configuration.Schema.Keywords;
using Json.Schema;

namespace CynoDex.Configuration.Tests;

public class SchemaTests
{
    // The hosting extensions register the handlers once, as a program's first host setup does.
    static SchemaTests() => RuntimeHelpers.RunClassConstructor(typeof(HostBuilderExtensions).TypeHandle);

    /// <summary>
    /// Each property carries the attributes whose mapped keywords the first test asserts.
    /// </summary>
    private sealed class Settings
    {
        [DisplayName("Name"), Description("Who runs it"), Required, MinLength(2), MaxLength(10)]
        public string? Name { get; set; }

        [Range(1, 10), UIHint("slider")]
        public int Count { get; set; }

        /// <summary>
        /// StringLength yields minLength 1 and maxLength 5, alongside the pattern from
        /// RegularExpression.
        /// </summary>
        [RegularExpression("^[a-z]+$"), StringLength(5, MinimumLength = 1)]
        public string? Code { get; set; }

        [EmailAddress] public string? Mail { get; set; }

        [Url] public string? Site { get; set; }

        /// <summary>
        /// The required modifier alone, with no Required attribute, still puts Key in the
        /// "required" list, after Name.
        /// </summary>
        public required string Key { get; set; }

        public TimeSpan Delay { get; set; }

        /// <summary>
        /// An upper bound of double.MaxValue yields no maximum keyword, so only minimum 0 appears.
        /// </summary>
        [Range(0, double.MaxValue)]
        public double Amount { get; set; }
    }

    /// <summary>
    /// The schema is serialized and parsed back, so tests read its keywords as plain JSON nodes.
    /// </summary>
    private static JsonNode Generate() =>
        JsonNode.Parse(JsonSerializer.Serialize(EffortlessSchema.FromType(typeof(Settings)).Schema))!;

    [Fact]
    public void A_settings_class_gives_the_keywords_of_its_attributes()
    {
        var schema = Generate();
        var properties = schema["properties"]!;

        Assert.Equal(("Name", "Who runs it", 2, 10), ((string)properties["Name"]!["title"]!,
            (string)properties["Name"]!["description"]!, (int)properties["Name"]!["minLength"]!, (int)properties["Name"]!["maxLength"]!));
        Assert.Equal((1, 10, "slider"), ((int)properties["Count"]!["minimum"]!, (int)properties["Count"]!["maximum"]!,
            (string)properties["Count"]!["description"]!));
        Assert.Equal(("^[a-z]+$", 1, 5), ((string)properties["Code"]!["pattern"]!, (int)properties["Code"]!["minLength"]!,
            (int)properties["Code"]!["maxLength"]!));
        Assert.Equal("email", (string)properties["Mail"]!["format"]!);
        Assert.Equal("uri", (string)properties["Site"]!["format"]!);
        Assert.Equal("humantimespan", (string)properties["Delay"]!["format"]!);
        // A missing keyword comes back from the JsonNode indexer as null, which shows that maximum
        // is absent.
        Assert.Equal((0, null), ((int)properties["Amount"]!["minimum"]!, properties["Amount"]!["maximum"]));
        Assert.Equal(["Name", "Key"], schema["required"]!.AsArray().Select(x => (string)x!));
    }

    [Theory]
    [InlineData("2d4h", true)]
    [InlineData("4h2d", false)]
    public void A_TimeSpan_takes_a_human_time_span_in_order(string delay, bool valid)
    {
        var schema = EffortlessSchema.FromType(typeof(Settings)).Schema;

        // Key and a two-letter Name satisfy the required list and MinLength(2), so only Delay
        // decides the result.
        Assert.Equal(valid, schema.Evaluate(new JsonObject { ["Key"] = "k", ["Name"] = "nm", ["Delay"] = delay }).IsValid);
    }

    [Fact]
    public void Built_and_well_known_schemas_validate()
    {
        var built = EffortlessSchema.FromSchemaBuilder(x => x.Type(SchemaValueType.Object).Required("A")).Schema;

        Assert.True(built.Evaluate(new JsonObject { ["A"] = 1 }).IsValid);
        Assert.False(built.Evaluate(new JsonObject()).IsValid);
        // An empty object passes and an array fails, so the appsettings schema requires an object
        // at the top level.
        Assert.True(WellKnownSchemas.Appsettings.Evaluate(new JsonObject()).IsValid);
        Assert.False(WellKnownSchemas.Appsettings.Evaluate(new JsonArray()).IsValid);
    }

    [Fact]
    public void The_discriminator_keyword_reads_evaluates_and_writes_back()
    {
        var schema = JsonSerializer.Deserialize<JsonSchema>("""{"type":"object","discriminator":{"propertyName":"kind"}}""")!;

        Assert.Equal("kind", schema.GetKeyword<DiscriminatorKeyword>()!.Property);
        // The instance carries a member named propertyName: a string value passes and a number
        // fails.
        Assert.True(schema.Evaluate(new JsonObject { ["propertyName"] = "a" }).IsValid);
        Assert.False(schema.Evaluate(new JsonObject { ["propertyName"] = 5 }).IsValid);
        // Serializing gives back the exact input text, so the keyword round-trips.
        Assert.Equal("""{"type":"object","discriminator":{"propertyName":"kind"}}""", JsonSerializer.Serialize(schema));
    }
}
