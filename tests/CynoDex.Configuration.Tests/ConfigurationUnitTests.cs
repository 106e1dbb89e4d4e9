/*
 * Follows one unit through a registry. Adding the JSON file unit works once; a second unit for the
 * same file throws InvalidOperationException. The unit is then removed. Both the addition and the
 * removal are announced on the change topic with the unit's locator.
 */
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Msg;
using Json.Schema;

namespace CynoDex.Configuration.Tests;

public class ConfigurationUnitTests
{
    [Fact]
    public async Task A_unit_is_added_once_removed_and_both_are_announced()
    {
        await using var hosts = new Hosts();
        var file = hosts.WriteFile("unit.json", "{}");
        // Listening starts before the app does.
        var events = hosts.Listen<ConfigurationChangedContract.Event>(ConfigurationChangedContract.Topic);
        var registry = Hosts.Registry(await hosts.StartApp());

        var locator = await registry.AddJsonFileSource(file, JsonSchema.Empty);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => registry.AddConfigurationUnitAsync(registry.CreateJsonFileSource(file, JsonSchema.Empty)));
        await registry.RemoveConfigurationUnitAsync(locator);

        Assert.Empty(registry.LocalConfigurationUnits);
        Assert.Equal([ConfigurationUnitEvent.Added, ConfigurationUnitEvent.Removed], events.Select(x => x.Change));
        Assert.All(events, x => Assert.Equal(locator, x.Descriptor.Locator));
    }
}
