using System.Diagnostics.CodeAnalysis;
using CynoDex.Configuration.Client;

namespace CynoDex.Configuration.DependencyInjection;

public sealed class EffortlessSetup
{
    public const string GlobalFileName = "global.json";
    /// <summary>
    /// Used wherever a profile is null or empty, e.g. GetGlobalFileNameForProfile("") returns
    /// "global.default.json".
    /// </summary>
    public const string DefaultProfile = "default";

    /// <summary>
    /// Returns 'global.{profile}.json'. An empty or null profile is replaced by 'default'.
    /// </summary>
    public static string GetGlobalFileNameForProfile(string profile) =>
        "global." + NormalizeProfile(profile) + ".json";

    /// <summary>
    /// Null, empty and any casing of "default" all count as the default profile, so "Default"
    /// matches too; a false result means the profile is not null.
    /// </summary>
    public static bool IsDefaultProfile([NotNullWhen(returnValue: false)] string? profile) =>
        string.IsNullOrEmpty(profile) ||
        string.Equals(profile, DefaultProfile, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts an empty or null value to 'default'.
    /// </summary>
    public static string NormalizeProfile(string? profile) =>
        string.IsNullOrEmpty(profile) ? DefaultProfile : profile;

    /// <summary>
    /// Returns 'appsettings.{applicationType}.{environment}.json'.
    /// </summary>
    public static string GetAppsettingsFileName(string applicationType, string environment) =>
        $"appsettings.{applicationType}.{environment}.json";

    /// <summary>
    /// Returns 'appsettings.{applicationType}.{environment}.{profile}.json'.
    /// An empty or null profile is replaced by 'default'.
    /// </summary>
    public static string GetAppsettingsFileNameForProfile(string applicationType, string environment, string profile) =>
        $"appsettings.{applicationType}.{environment}.{NormalizeProfile(profile)}.json";

    /// <summary>
    /// A name for this app.
    /// </summary>
    public required string ApplicationType { get; set; }

    /// <summary>
    /// One of the values from <see cref="SetupConstants.ValidEnvironments"/>. <br/>
    /// Normally obtained from DOTNET_ENVIRONMENT or ASPNETCORE_ENVIRONMENT. <br/>
    /// Not legal to set it in the appsettings.json, because that's the thing that determines
    /// what filename the appsettings.json has.
    /// </summary>
    public required string Environment { get; init; }

    /// <summary>
    /// Suffix appended to configuration filenames (e.g. <c>appsettings.{type}.{env}.{profile}.json</c>).
    /// Defaults to <see cref="DefaultProfile"/>.
    /// </summary>
    public required string Profile { get; init; }

    /// <summary>
    /// The major.minor.build of this version.
    /// </summary>
    public required string ApplicationVersion { get; set; }

    /// <summary>
    /// The path on disk to this deployed app. Useful for placing files.
    /// </summary>
    public required string ApplicationPath { get; set; }

    /// <summary>
    /// If a UI is available, includes the name to display to users.
    /// </summary>
    public required string DisplayName { get; set; }

    /// <summary>
    /// All the files in the system are available under this folder.
    /// </summary>
    public required string ConfigRootFolder { get; set; }


    /// <summary>
    /// Add an initialization task
    /// </summary>
    public EffortlessSetup OnInit(Func<IEffortlessConfigurationRegistry, Task> init)
    {
        // The same delegate may be added twice and would then be held twice.
        InitList.Add(init);
        return this;
    }


    /// <summary>
    /// Tasks run in the order they were added; OnInit returns this so calls can be chained.
    /// </summary>
    internal List<Func<IEffortlessConfigurationRegistry, Task>> InitList { get; } = [];

    /// <summary>
    /// If enabled, and run within an application host that is actually running from 'dotnet',
    /// it will modify the Program.cs file to add the 'AddAppsettingsJson' line if it doesn't exist.
    /// </summary>
    public bool AutoAddAppsetting { get; set; } = true;
}
