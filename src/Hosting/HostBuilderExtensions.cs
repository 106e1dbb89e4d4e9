using System.Reflection;
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.DependencyInjection;
using CynoDex.Configuration.Exceptions;
using CynoDex.Configuration.Schema;
using CynoDex.Configuration.Server;
using eController.Util;
using Json.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Hosting;

public static class HostBuilderExtensions
{
    /// <summary>
    /// Key under which the built setup is passed from host configuration to service registration
    /// through the builder properties.
    /// </summary>
    private const string EffortlessSetupKey = "EffortlessSetup";

    static HostBuilderExtensions()
    {
        // Runs once per process, before any of these extension methods is first used.
        Schema.DefaultValidators.RegisterAll();
    }

    public static IHostBuilder UseEffortlessConfiguration(
        this IHostBuilder hostBuilder,
        Action<EffortlessSetup>? configureRegistry
    )
    {
        ArgumentNullException.ThrowIfNull(hostBuilder);
        // Host configuration runs before ConfigureServices, so the setup stored in the builder
        // properties exists when SetupServices reads it.
        hostBuilder.ConfigureHostConfiguration(config => SetupHostConfiguration(hostBuilder, config, configureRegistry));
        hostBuilder.ConfigureServices((context, services) => SetupServices(context, services));
        return hostBuilder;
    }

    
    private static void SetupServices(HostBuilderContext context, IServiceCollection services)
    {
        services.AddSingleton<ConfigurationSourceFactory>();
        // Throws if UseEffortlessConfiguration's host configuration step did not run and store the
        // setup.
        services.AddSingleton((EffortlessSetup)context.Properties[EffortlessSetupKey]);
        services.AddSingleton<Client.EffortlessConfigurationRegistry>();
        // The interface resolves to the same singleton as the concrete registry, so both share one
        // set of units and handlers.
        services.AddSingleton<IEffortlessConfigurationRegistry>(static sp =>
            sp.GetRequiredService<Client.EffortlessConfigurationRegistry>());
        services.AddHostedService<MessengerListenerService>();
        services.AddHostedService<ConfigurationInitService>();
    }

    private static void SetupHostConfiguration(
        IHostBuilder builder,
        IConfigurationBuilder configurationBuilder,
        Action<EffortlessSetup>? configureRegistry
    )
    {
        //Always add environment
        configurationBuilder.AddEnvironmentVariables("ECONFIG_");
        // A ConfigurationManager already exposes its values; any other builder is built once here
        // only to read the econfig keys.
        var config = configurationBuilder as ConfigurationManager ?? configurationBuilder.Build();
        var environment = config[HostDefaults.EnvironmentKey] ?? Environments.Production;
        // Environment variables arrive without their prefix, e.g. ECONFIG_APPTYPE as "APPTYPE".
        string? Read(string key) => config[key] ?? config[key["econfig-".Length..]];
        var applicationType = Read(EffortlessKeys.AppType);
        var profile = Read(EffortlessKeys.Profile);
        string? root = Read(EffortlessKeys.Root);
        var appsetting = Read(EffortlessKeys.Appsettings);

        //Debug string
        string? displayName = Read(EffortlessKeys.DisplayName);

        var registry = new EffortlessSetup
        {
            ApplicationType = applicationType ?? "Any",
            Environment = environment,
            Profile = EffortlessSetup.NormalizeProfile(profile),
            ApplicationVersion = TryGetApplicationVersion(),
            ApplicationPath = TryGetApplicationPath(),
            DisplayName = "Any",
            ConfigRootFolder = Path.GetFullPath(root ?? Environment.CurrentDirectory)
        };
        // Default display name, for example "Worker (Production)"; the callback and the
        // econfig-displayname key may still replace it.
        registry.DisplayName = $"{registry.ApplicationType} ({registry.Environment})";

        configureRegistry?.Invoke(registry);

        //Override
        registry.ApplicationType = applicationType ?? registry.ApplicationType;
        registry.DisplayName = displayName ?? registry.DisplayName;
        //No end dot. (makes sshould not be expected as a foldername)
        InvalidConfigurationException.ValidateApplicationType(registry.ApplicationType);
        InvalidConfigurationException.ValidateProfile(registry.Profile);
        
        //Try automatically add default file when root folder set. 
        Dictionary<string, JsonSchema?> autoRegister = new Dictionary<string, JsonSchema?>(FileSystemUtil.StringComparer);
        


        // Only when a root or explicit appsettings list is given are the host's default
        // appsettings.*.json sources dropped; other JSON sources are kept for registration.
        if (root is not null || appsetting is not null)
        {
            // Clear autoload (appsettings.json will be loaded by default if host is initialized from builder) 
            foreach (var source in configurationBuilder.Sources.OfType<JsonConfigurationSource>().ToArray())
            {
                var path = source.Path;
                if (path is null) continue;

                // Clear only if path is likely an appsetting. (may be overkill, but should work for most cases) 
                if (path.StartsWith("appsettings.") && path.EndsWith(".json"))
                {
                    configurationBuilder.Sources.Remove(source);
                }
                else
                {
                    //Register as config
                    autoRegister.Add(path, null);
                }
                
            }
        }
        // Later sources override earlier ones: global, global per profile, app per environment,
        // then app per environment and profile.
        if (root is not null)
        {
            root = Path.GetFullPath(root);

            RegisterJsonSource(EffortlessSetup.GlobalFileName);
            RegisterJsonSource(EffortlessSetup.GetGlobalFileNameForProfile(registry.Profile));
            RegisterJsonSource(EffortlessSetup.GetAppsettingsFileName(registry.ApplicationType, registry.Environment));
            RegisterJsonSource(EffortlessSetup.GetAppsettingsFileNameForProfile(registry.ApplicationType, registry.Environment, registry.Profile));
        }
        else if (appsetting is not null)
        {
            // The paths are separated by semicolons, as in "a.json;b.json", and empty entries are
            // skipped; duplicates are added only once because the dictionary keys compare paths
            // with the file system comparer.
            var autoPaths = appsetting.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var autoPath in autoPaths)
            {
                //Other check should handle changes on the file
                if (autoRegister.TryAdd(autoPath, WellKnownSchemas.Appsettings))
                {
                    configurationBuilder.AddJsonFile(autoPath, optional: true, reloadOnChange: true);
                }
                    
            }
        }
            


        
        if (registry.AutoAddAppsetting)
        {
            // Registration of these files is deferred to the init callbacks because the registry
            // instance only exists once services are resolved.
            registry.OnInit(async registry =>
            {
                
                foreach (var (path, schema) in autoRegister)
                {
                    //Must be done later than init because registry.
                    if (File.Exists(path))
                    {
                        // Sources found on the host builder have no schema and get the empty
                        // schema.
                        await registry.AddJsonFileSource(path, schema ?? JsonSchema.Empty);
                    }
                }
            });
            
        }

        builder.Properties.Add(EffortlessSetupKey, registry);

        
        return;

        void RegisterJsonSource(string fileName)
        {
            // root is already a full path here, so each file path is absolute.
            var filePath = Path.Combine(root, fileName);
            
            if (autoRegister.TryAdd(filePath, WellKnownSchemas.Appsettings))
            {
                configurationBuilder.AddJsonFile(filePath, optional: true, reloadOnChange: true);
            }
        }
    }

    private static string? TryGetApplicationPath()
    {
        try
        {
            // The first non-null of the process path, this assembly, the entry assembly and the
            // main module wins; any exception gives null.
            return Environment.ProcessPath
                   ?? Assembly.GetExecutingAssembly()?.Location
                   ?? Assembly.GetEntryAssembly()?.Location
                   ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetApplicationVersion()
    {
        // An informational version is preferred over the assembly version, and "0.0.0" is used
        // when neither is found.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        if (asm == null)
        {
            return "0.0.0";
        }

        var version = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (version != null)
        {
            return version;
        }

        var assemblyVersion = asm.GetName().Version;
        if (assemblyVersion != null)
        {
            return assemblyVersion.ToString();
        }

        return "0.0.0";
    }

    /// <summary>
    /// Start a server that will remotely handle feature invokes based on the configuration source type and location.
    /// If this service is added all <see cref="EffortlessSetup.IsSourceService"/> effortless source types, such as redis will
    /// be directed to the server instead. The client will translate source request and send them to the server.
    /// If multiple configuration units is resolved to the same source file, they will all be synced.
    /// </summary>
    public static IServiceCollection AddEffortlessServer(this IServiceCollection services)
    {
        // Calling this more than once registers the server only once.
        if (services.Any(x => x.ServiceType == typeof(EffortlessConfigurationServer)))
        {
            return services;
        }

        services.AddSingleton<EffortlessConfigurationServer>();
        services.AddSingleton<IEffortlessConfigurationServer>(provider =>
            provider.GetRequiredService<EffortlessConfigurationServer>());
        // The hosted service is the same singleton instance that the interface resolves to.
        services.AddHostedService(provider => provider.GetRequiredService<EffortlessConfigurationServer>());
        return services;
    }
}
