/*
 * Obsolete helpers that produce an application key string; the first forwards to the descriptor's
 * key.
 */
using System.Collections.Concurrent;
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Client;

public static class EffortlessConfigurationRegistryExtensions
{
    [Obsolete("Use registry.Application.GetApplicationKey() instead")]
    public static string GetUniqueUidInProject(this IEffortlessConfigurationRegistry registry) => registry.Application.GetApplicationKey();

    /// <summary>
    /// Joins the two values with an underscore, for example "Web" and "Prod" give "Web_Prod".
    /// </summary>
    [Obsolete("Use registry.Application.GetApplicationKey() instead")]
    public static string CreateUniqueUidInProject(string applicationType, string applicationEnvironment) => applicationType + "_" + applicationEnvironment;
}
