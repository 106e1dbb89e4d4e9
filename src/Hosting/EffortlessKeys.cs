/*
 * String constants naming the "econfig-" settings keys for app type, display name, profile, root
 * and appsettings. Any lookup that uses these strings depends on their exact text.
 */
using CynoDex.Configuration.Client;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace CynoDex.Configuration.Hosting;

public static class EffortlessKeys
{
    public const string AppType = "econfig-apptype";
    public const string DisplayName = "econfig-displayname";
    public const string Profile = "econfig-profile";
    public const string Root = "econfig-root";
    public const string Appsettings = "econfig-appsettings";
}
