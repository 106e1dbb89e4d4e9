/*
 * Runs a single remote configuration unit end to end and checks the file on disk after each read,
 * write or validation. InitializeAsync writes a JSON file that holds a comment, starts an app that
 * registers the file as a source with a schema, starts a server, and keeps the one unit of the one
 * app that the server fetches. xUnit builds a new instance for each test, so each test gets its
 * own file and hosts, and DisposeAsync tears them down.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Server;
using Json.Schema;

namespace CynoDex.Configuration.Tests;

public sealed class RemoteUnitTests : IAsyncLifetime
{
    /// <summary>
    /// The comment in the JSON lets a test compare the raw text. A refused write or a write with no
    /// changes must leave this exact text, comment included.
    /// </summary>
    private const string Content = """
        {
          // kept unless the file is written
          "Port": 80,
          "Name": "api"
        }
        """;

    private readonly Hosts _hosts = new();
    /// <summary>
    /// Only Port is constrained, to an integer of at most 1000. Port 5000 fails, while 81, 1 and 2
    /// pass, and Name or any other member is unchecked.
    /// </summary>
    private readonly JsonSchema _schema = new JsonSchemaBuilder()
        .Properties(("Port", new JsonSchemaBuilder().Type(SchemaValueType.Integer).Maximum(1000)))
        .Build();
    private string _file = null!;
    private IRemoteConfigurationUnit _unit = null!;

    public async Task InitializeAsync()
    {
        _file = _hosts.WriteFile("unit.json", Content);
        await _hosts.StartApp(setup => setup.OnInit(registry => registry.AddJsonFileSource(_file, _schema)));
        var server = await _hosts.StartServer();
        // The nested Assert.Single calls fail unless the server sees exactly one app with exactly
        // one unit.
        _unit = Assert.Single(Assert.Single(await server.FetchAllConfigurationAppsAsync()).Units);
    }

    public async Task DisposeAsync() => await _hosts.DisposeAsync();

    /// <summary>
    /// Compares the file structurally and skips its comments, so the file's formatting and any
    /// leftover comment don't affect the result.
    /// </summary>
    private void AssertFile(string json) =>
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(File.ReadAllText(_file), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip })));

    [Fact]
    public async Task Server_reads_the_file_of_an_app_unit()
    {
        var json = await _unit.GetJsonAsync();

        Assert.Equal(("api", 80), ((string)json["Name"]!, (int)json["Port"]!));
    }

    [Fact]
    public async Task The_schema_comes_from_the_unit_and_an_invalid_document_is_refused()
    {
        var schema = await _unit.GetSchemaAsync();
        // Port 5000 is over the maximum of 1000, so the write is refused and the file keeps
        // Content.
        var result = await _unit.WriteJsonAsync(new JsonObject { ["Port"] = 5000 }, WriteJsonStrategy.Replace);

        // Both schemas are compared in serialized form, since the unit's schema is a separate
        // instance that has come back from the app.
        Assert.Equal(JsonSerializer.Serialize(_schema), JsonSerializer.Serialize(schema));
        Assert.False(result.IsValid);
        Assert.Equal(Content, File.ReadAllText(_file));
    }

    [Fact]
    public async Task Merge_after_a_read_sends_only_the_change()
    {
        var json = await _unit.GetJsonAsync();
        // The file changes after the read. Merge sends only Port, so Name stays "web": the diff is
        // taken against what was read, not against the file.
        File.WriteAllText(_file, """{ "Port": 80, "Name": "web" }""");
        json["Port"] = 81;

        Assert.True((await _unit.WriteJsonAsync(json)).IsValid);
        AssertFile("""{ "Port": 81, "Name": "web" }""");
    }

    [Fact]
    public async Task Merge_of_unchanged_json_writes_nothing()
    {
        var json = await _unit.GetJsonAsync();

        // Writing back the document just read yields (true, "No changes detected"), and the file
        // text is untouched.
        Assert.Equal(new(true, "No changes detected"), await _unit.WriteJsonAsync(json));
        Assert.Equal(Content, File.ReadAllText(_file));
    }

    [Fact]
    public async Task Merge_without_a_read_and_Replace_send_the_whole_document()
    {
        // Without an earlier read, Merge has nothing to diff against and writes the whole object,
        // which drops Name.
        await _unit.WriteJsonAsync(new JsonObject { ["Port"] = 1 }, WriteJsonStrategy.Merge);
        AssertFile("""{ "Port": 1 }""");

        await _unit.GetJsonAsync();
        File.WriteAllText(_file, """{ "Port": 1, "Other": true }""");
        // Replace ignores the earlier read and writes the whole object, which drops Other.
        await _unit.WriteJsonAsync(new JsonObject { ["Port"] = 2 }, WriteJsonStrategy.Replace);
        AssertFile("""{ "Port": 2 }""");
    }
}
