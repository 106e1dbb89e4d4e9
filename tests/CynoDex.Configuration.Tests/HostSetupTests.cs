/*
 * Tests how UseEffortlessConfiguration sets up a host from its keys. This covers how files in the
 * root folder are layered and registered as units, and how the Appsettings key lists extra files.
 * It also covers which app types and profiles make Build throw, how the display name is chosen and
 * how EffortlessSetup binds its section. EnvironmentVariableTests runs in its own collection,
 * because it sets environment variables that the whole process shares.
 */
using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Exceptions;
using CynoDex.Configuration.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other tests.
/// </summary>
[CollectionDefinition(nameof(EnvironmentVariables), DisableParallelization = true)]
public class EnvironmentVariables;

public class HostSetupTests
{
    [Fact]
    public async Task The_root_files_are_layered_in_order_and_registered_as_units()
    {
        await using var hosts = new Hosts();
        // Each key is set by one more file than the key before it, so a key's value names the last
        // layer that set it: A is set only by global.json, and D is set by all four files.
        hosts.WriteFile("global.json", """{ "A": "global", "B": "global", "C": "global", "D": "global" }""");
        hosts.WriteFile("global.blue.json", """{ "B": "profile", "C": "profile", "D": "profile" }""");
        hosts.WriteFile("appsettings.Billing.Test.json", """{ "C": "app", "D": "app" }""");
        // App files are named appsettings.<AppType>.<Environment>.json, and a profile file adds
        // .<Profile> before .json.
        hosts.WriteFile("appsettings.Billing.Test.blue.json", """{ "D": "app profile" }""");

        var app = await hosts.StartApp(config: new()
        {
            [HostDefaults.EnvironmentKey] = "Test",
            [EffortlessKeys.AppType] = "Billing",
            [EffortlessKeys.Profile] = "blue",
            [EffortlessKeys.Root] = hosts.Root,
        });

        var configuration = app.Services.GetRequiredService<IConfiguration>();
        // Shows the layer order global, global profile, app, app profile, with each later layer
        // overriding the ones before.
        Assert.Equal(["global", "profile", "app", "app profile"], new[] { "A", "B", "C", "D" }.Select(x => configuration[x]));
        var registry = Hosts.Registry(app);
        Assert.Equal(4, registry.LocalConfigurationUnits.Count);
        // The key joins type and environment with an underscore, the display name puts the
        // environment in parentheses, and the app folder is named after the key inside the root.
        Assert.Equal("Billing_Test", registry.Application.GetApplicationKey());
        Assert.Equal("Billing (Test)", registry.DisplayName);
        Assert.Equal(Path.Combine(hosts.Root, "Billing_Test"), registry.AppConfigFolder.FullName);
    }

    [Fact]
    public async Task The_appsettings_list_loads_its_files_and_registers_those_that_exist()
    {
        await using var hosts = new Hosts();
        var first = hosts.WriteFile("a.json", """{ "A": "a", "B": "a" }""");
        var second = hosts.WriteFile("b.json", """{ "B": "b" }""");

        // Entries are separated by ";". The empty entries and the file that does not exist do not
        // stop the start, and only the two existing files become units.
        var app = await hosts.StartApp(config: new()
        {
            [EffortlessKeys.Appsettings] = $"{first};{second};;{Path.Combine(hosts.Root, "missing.json")};",
        });

        var configuration = app.Services.GetRequiredService<IConfiguration>();
        // b.json comes later in the list, so its value for B wins.
        Assert.Equal(("a", "b"), (configuration["A"], configuration["B"]));
        Assert.Equal(2, Hosts.Registry(app).LocalConfigurationUnits.Count);
    }

    [Theory]
    [InlineData("Bad.Type", "blue")]
    [InlineData("Bad Type", "blue")]
    [InlineData("Good", " ")]
    public void An_app_type_with_a_dot_or_space_and_a_blank_profile_are_rejected(string appType, string profile)
    {
        // A null setup callback is accepted, so only the app type and profile keys are under test.
        var builder = new HostBuilder()
            .ConfigureHostConfiguration(x => x.AddInMemoryCollection(new Dictionary<string, string?>
            {
                [EffortlessKeys.AppType] = appType,
                [EffortlessKeys.Profile] = profile,
            }))
            .UseEffortlessConfiguration(null);

        // The check happens in Build, before any start.
        Assert.Throws<InvalidConfigurationException>(() => builder.Build());
    }

    [Theory]
    [InlineData(null, "From callback")]
    [InlineData("From key", "From key")]
    public async Task The_display_name_key_wins_over_the_callback(string? key, string expected)
    {
        await using var hosts = new Hosts();

        // A null key leaves the entry without a value, so the name from the callback is used.
        var app = await hosts.StartApp(setup => setup.DisplayName = "From callback",
            new() { [EffortlessKeys.DisplayName] = key });

        Assert.Equal(expected, Hosts.Registry(app).Application.DisplayName);
    }

    [Fact]
    public void ReadFromConfiguration_binds_the_values_of_its_section_and_keeps_the_others()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EffortlessConfiguration:DisplayName"] = "Bound",
            ["EffortlessConfiguration:AutoAddAppsetting"] = "false",
        }).Build();
        var setup = new EffortlessSetup
        {
            ApplicationType = "Api", Environment = "Test", Profile = "default", ApplicationVersion = "1.0",
            ApplicationPath = "/app", DisplayName = "Api", ConfigRootFolder = "/config",
        };

        // The method returns the same setup so calls can be chained; properties that the section
        // does not set keep their values.
        Assert.Same(setup, setup.ReadFromConfiguration(configuration));
        Assert.Equal(("Bound", false, "Api"), (setup.DisplayName, setup.AutoAddAppsetting, setup.ApplicationType));
    }
}

[Collection(nameof(EnvironmentVariables))]
public class EnvironmentVariableTests
{
    [Fact]
    public async Task Environment_variables_with_the_ECONFIG_prefix_set_the_keys()
    {
        await using var hosts = new Hosts();
        // ECONFIG_ followed by the key name in upper case sets AppType and DisplayName.
        Environment.SetEnvironmentVariable("ECONFIG_APPTYPE", "Mailer");
        Environment.SetEnvironmentVariable("ECONFIG_DISPLAYNAME", "The mailer");
        try
        {
            var app = await hosts.StartApp();

            Assert.Equal(("Mailer", "The mailer"), (Hosts.Registry(app).Application.Type, Hosts.Registry(app).DisplayName));
        }
        finally
        {
            // Cleared in finally, so the variables are gone even when an assert fails.
            Environment.SetEnvironmentVariable("ECONFIG_APPTYPE", null);
            Environment.SetEnvironmentVariable("ECONFIG_DISPLAYNAME", null);
        }
    }
}
