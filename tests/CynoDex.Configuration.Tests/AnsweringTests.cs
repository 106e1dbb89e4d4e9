using System.Text.Json;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Features;
using CynoDex.Configuration.Msg;
using eMessenger;
using Json.Patch;
using Json.Pointer;
using Json.Schema;

namespace CynoDex.Configuration.Tests;

/// <summary>
/// Requests sent with the contracts, as the server sends them.
/// </summary>
public sealed class AnsweringTests : IAsyncLifetime
{
    private readonly Hosts _hosts = new();
    private readonly JsonSchema _schema = new JsonSchemaBuilder().Type(SchemaValueType.Object).Build();
    private IMessenger _messenger = null!;
    private IEffortlessConfigurationRegistry _registry = null!;
    /// <summary>
    /// Set inside the OnInit callback while the app starts; the tests use it as the unit that is
    /// known to exist.
    /// </summary>
    private ConfigurationUnitLocator _unit;

    public async Task InitializeAsync()
    {
        _messenger = new Messenger(_hosts.Bus);
        var first = _hosts.WriteFile("a.json", """{ "Port": 10 }""");
        var second = _hosts.WriteFile("b.json", "{}");
        _registry = Hosts.Registry(await _hosts.StartApp(setup => setup.OnInit(async registry =>
        {
            _unit = await registry.AddJsonFileSource(first, _schema);
            await registry.AddJsonFileSource(second, JsonSchema.Empty);
            // Echo is the only feature, so the status lists have exactly one feature name: "Echo".
            await registry.AddFeatureHandler(Echo);
        })));
    }

    public async Task DisposeAsync() => await _hosts.DisposeAsync();

    private static string Echo(string input) => input;

    /// <summary>
    /// Joins a contract topic with this app's locator, so the request goes only to this app and not
    /// to the shared topic.
    /// </summary>
    private string Scoped(string topic) => _registry.Application.Locator.CreateScope(topic);

    [Fact]
    public async Task An_app_answers_on_the_shared_topic_and_on_its_own()
    {
        // With no key given, the request goes out on the contract's own shared topic.
        var list = Assert.Single(await _messenger.AskAsync(new ConfigurationListContract.Request(GetUnits: true)));
        var read = Assert.Single(await _messenger.AskAsync(Scoped(ConfigurationReadContract.Topic),
            new ConfigurationReadContract.Request(_unit)));

        Assert.Equal(_registry.Application, list.Application);
        Assert.Equal(2, list.Units!.Value.Length);
        Assert.Equal(10, (int)read.Json["Port"]!);
    }

    [Fact]
    public async Task The_unit_list_is_filtered_by_locator_and_carries_status_on_request()
    {
        async Task<ConfigurationListContract.Response> List(ConfigurationListContract.Request request) =>
            Assert.Single(await _messenger.AskAsync(Scoped(ConfigurationListContract.Topic), request));

        var filtered = await List(new(new ConfigurationListContract.Filter(_unit), GetUnits: true));
        // No unit has this locator, so the filter gives an empty list rather than null.
        var unknown = await List(new(new ConfigurationListContract.Filter(new ConfigurationUnitLocator("file://x/y")), GetUnits: true));
        // When neither GetUnits nor GetStatus is set, both Units and Status come back null.
        var bare = await List(new());
        var withStatus = await List(new(GetStatus: true));
        var status = Assert.Single(await _messenger.AskAsync(new AppStatusListContract.Request()));

        Assert.Equal(_unit, Assert.Single(filtered.Units!.Value).Locator);
        Assert.Empty(unknown.Units!.Value);
        Assert.Equal((null, null), (bare.Units, bare.Status));
        Assert.Equal("Echo", Assert.Single(withStatus.Status!.Features));
        Assert.Equal((_registry.Application, "Echo"), (status.Application, Assert.Single(status.Status.Features)));
    }

    [Fact]
    public async Task Schema_and_read_answer_null_for_an_unknown_unit()
    {
        var unknown = new ConfigurationUnitLocator("file://x/y");

        var schema = Assert.Single(await _messenger.AskAsync(new ConfigurationSchemaContract.Request(_unit)));
        var unknownSchema = Assert.Single(await _messenger.AskAsync(new ConfigurationSchemaContract.Request(unknown)));
        var unknownRead = Assert.Single(await _messenger.AskAsync(new ConfigurationReadContract.Request(unknown)));

        // The schema is compared by its serialized form, because the reply is deserialized from
        // JSON into a new object.
        Assert.Equal(JsonSerializer.Serialize(_schema), JsonSerializer.Serialize(schema.Schema));
        Assert.Null(unknownSchema.Schema);
        Assert.Null(unknownRead.Json);
    }

    [Fact]
    public async Task A_write_with_nothing_to_set_to_an_unknown_unit_or_with_a_failing_patch()
    {
        // Listening starts before the writes, so the list holds only the events those writes
        // cause.
        var events = _hosts.Listen<ConfigurationChangedContract.Event>(ConfigurationChangedContract.Topic);
        async Task<Schema.ValidationResult> Write(ConfigurationWriteContract.Request request) =>
            Assert.Single(await _messenger.AskAsync(request)).Result;

        // Round-tripping an anonymous object that has only a Locator gives a request with no
        // patch, which the app answers with "Nothing to set".
        var empty = await Write(JsonSerializer.Deserialize<ConfigurationWriteContract.Request>(
            JsonSerializer.Serialize(new { Locator = _unit }))!);
        var unknown = await Write(new(new ConfigurationUnitLocator("file://x/y"), new JsonPatch()));
        // Removing a path that does not exist makes the patch fail.
        var failing = await Write(new(_unit, new JsonPatch(PatchOperation.Remove(JsonPointer.Parse("/Missing")))));

        Assert.Equal(new(true, "Nothing to set"), empty);
        Assert.Equal(new(false, "Config not found"), unknown);
        Assert.False(failing.IsValid);
        // The list is read straight after the requests. The stub bus calls listeners inside Send,
        // so anything the app sent before it replied is already in the list.
        Assert.Equal([ConfigurationUnitEvent.Written], events.Select(x => x.Change));
    }
}
