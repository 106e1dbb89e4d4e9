/*
 * Server-side handle to one application: its descriptor and status, its units, and string-valued
 * feature triggers.
 */
using CynoDex.Configuration.Api;
using eMessenger;

namespace CynoDex.Configuration.Server;

public interface IRemoteConfigurationApp
{
    ConfigurationAppDescriptor Descriptor { get; }
    ConfigurationAppStatus Status { get; }
    Task<IReadOnlyCollection<IRemoteConfigurationUnit>> FetchConfigurationUnitsAsync();
    Task<string> Trigger(string feature, string? parameter = null);
}
