using Json.Schema;
using CynoDex.Configuration.Configurations;

namespace CynoDex.Configuration.Tests;

public class RemoteUnitTests
{
    [Fact]
    public async Task Server_reads_the_file_of_an_app_unit()
    {
        await using var hosts = new Hosts();
        var file = hosts.WriteFile("unit.json", """{ "Port": 80 }""");
        await hosts.StartApp(setup => setup.OnInit(registry => registry.AddJsonFileSource(file, JsonSchema.Empty)));
        var server = await hosts.StartServer();

        var (_, units) = Assert.Single(await server.FetchAllConfigurationAppsAsync());
        var json = await Assert.Single(units).GetJsonAsync();

        Assert.Equal(80, (int)json["Port"]!);
    }
}
