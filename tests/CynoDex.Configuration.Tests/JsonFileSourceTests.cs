/*
 * Tests a JSON file source made by ConfigurationSourceFactory. Its schema limits Port to an
 * integer of at most 100. The tests cover reading, writing a whole file, JSON Patch edits, writing
 * to a subsection and a source that is read-only. xUnit creates a new instance for each test, so
 * every test gets its own temp folder, and Dispose deletes it.
 */
using System.Text.Json.Nodes;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Schema;
using Json.Patch;
using Json.Pointer;
using Json.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace CynoDex.Configuration.Tests;

public sealed class JsonFileSourceTests : IDisposable
{
    /// <summary>
    /// Only Port is checked; a property the schema does not name, such as Ratio below, is allowed.
    /// </summary>
    private static readonly JsonSchema PortSchema = new JsonSchemaBuilder()
        .Properties(("Port", new JsonSchemaBuilder().Type(SchemaValueType.Integer).Maximum(100)))
        .Build();

    private readonly string _folder = Directory.CreateTempSubdirectory("econfig-source-").FullName;

    private string Path(string name) => System.IO.Path.Combine(_folder, name);

    /// <summary>
    /// The factory gets a provider that holds nothing but logging.
    /// </summary>
    private static IEffortlessConfigurationSource Create(string file) =>
        new ConfigurationSourceFactory(new ServiceCollection().AddLogging().BuildServiceProvider())
            .CreateJsonFileSource(file, PortSchema);

    private static JsonPatch ReplacePort(int port) =>
        new(PatchOperation.Replace(JsonPointer.Parse("/Port"), JsonValue.Create(port)));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task A_file_is_read_written_and_patched()
    {
        // The file has a comment and a trailing comma; the read below shows that the source
        // accepts both.
        File.WriteAllText(Path("unit.json"), """
            {
              // a comment
              "Port": 10,
              "Name": "api",
            }
            """);
        var source = Create(Path("unit.json"));

        Assert.Equal(10, (int)(await source.ReadSettingsToJson())["Port"]!);
        Assert.True((await source.WriteSettingsFromJson(new JsonObject { ["Port"] = 20 })).IsValid);
        // The patch replaces the Port of 20 that the write just above put in the file.
        Assert.IsType<ModifyResult.Ok>(await source.ModifySettings(ReplacePort(30)));

        // Name is gone because the write replaced the whole object with {"Port":20}; the patch
        // then changed it to 30.
        Assert.Equal("""{"Port":30}""", (await source.ReadSettingsToJson()).ToJsonString());
        // NaN has no JSON form, so the write fails and says so.
        await Assert.ThrowsAsync<ArgumentException>(() => source.WriteSettingsFromJson(new JsonObject { ["Ratio"] = double.NaN }));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public async Task A_missing_or_empty_file_reads_as_an_empty_object(string? content)
    {
        // With null, no file is created at all.
        if (content is not null) File.WriteAllText(Path("unit.json"), content);

        Assert.Equal("{}", (await Create(Path("unit.json")).ReadSettingsToJson()).ToJsonString());
    }

    [Fact]
    public async Task An_invalid_write_or_patch_is_refused_and_the_file_stays()
    {
        const string content = """{ "Port": 10 }""";
        File.WriteAllText(Path("unit.json"), content);
        var source = Create(Path("unit.json"));

        // 500 is above the schema's maximum of 100, so this write is refused.
        var write = await source.WriteSettingsFromJson(new JsonObject { ["Port"] = 500 });
        var patch = await source.ModifySettings(ReplacePort(500));
        var failingPatch = await source.ModifySettings(
            new JsonPatch(PatchOperation.Remove(JsonPointer.Parse("/Missing"))));

        Assert.False(write.IsValid);
        Assert.Contains("maximum", write.Message);
        Assert.Contains("maximum", Assert.IsType<ModifyResult.Error>(patch).Message);
        Assert.IsType<ModifyResult.Error>(failingPatch);
        // After all three refusals, the file still holds exactly the text written at the start.
        Assert.Equal(content, File.ReadAllText(Path("unit.json")));
    }

    [Fact]
    public async Task A_subsection_write_goes_under_its_path_and_keeps_the_rest()
    {
        File.WriteAllText(Path("unit.json"), """{ "Other": 1, "A": { "Kept": 2 } }""");
        var source = (JsonFileConfigurationSource)Create(Path("unit.json"));
        // "A:B" is a path of nested objects joined by colons, so reads and writes work on the
        // object at A.B.
        source.Subsection = "A:B";

        Assert.True((await source.WriteSettingsFromJson(new JsonObject { ["Port"] = 20 }))!.IsValid);

        // A read returns only what is inside the subsection.
        Assert.Equal("""{"Port":20}""", (await source.ReadSettingsToJson()).ToJsonString());
        Assert.IsType<ModifyResult.Ok>(await ((IEffortlessConfigurationSource)source).ModifySettings(ReplacePort(30)));

        // Other and A.Kept are left as they were, and B is created inside A.
        Assert.Equal("""{"Other":1,"A":{"Kept":2,"B":{"Port":30}}}""", JsonNode.Parse(File.ReadAllText(Path("unit.json")))!.ToJsonString());
    }

    [Fact]
    public async Task A_read_only_source_refuses_writes_and_modifications()
    {
        var source = new ReadOnlySource();

        // The write gives ErrorReadOnly, and the patch gives an error that carries the same
        // message.
        Assert.Equal(ValidationResult.ErrorReadOnly, await source.WriteSettingsFromJson(new JsonObject()));
        Assert.Equal(new ModifyResult.Error(ValidationResult.ErrorReadOnly.Message),
            await ((IEffortlessConfigurationSource)source).ModifySettings(ReplacePort(1)));
    }

    /// <summary>
    /// Its unvalidated members throw. A ReadOnly source is refused before they are reached, so if
    /// either one were called, the test would fail.
    /// </summary>
    private sealed class ReadOnlySource : ValidatedConfigurationSource
    {
        public override Uri Source { get; } = new("memory://settings");
        public override JsonSchema Schema => JsonSchema.Empty;
        public override bool ReadOnly => true;

        public override Task<JsonNode?> ReadSettingsToJson(CancellationToken cancellationToken = default) =>
            Task.FromResult<JsonNode?>(new JsonObject());

        protected override Task WriteSettingsUnvalidated(JsonNode jsonNode, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("written");

        protected override Task<ModifyResult> ModifySettingsToJsonUnvalidated(Func<JsonNode, ModifyResult> modifyValidated,
            CancellationToken cancellationToken = default) => throw new InvalidOperationException("modified");
    }
}
