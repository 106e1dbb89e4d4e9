/*
 * Carries the app handle and the status it moved to whenever the server reports an app change;
 * IsShuttingDown simply reads that status.
 */
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Server
{
    public class AppChangedEventArgs : EventArgs
    {
        public AppChangedEventArgs(IRemoteConfigurationApp app, ConfigurationAppStatus status)
        {
            App = app;
            Status = status;
        }

        public IRemoteConfigurationApp App { get; }
        public ConfigurationAppStatus Status { get; }
        public bool IsShuttingDown => Status.IsShuttingDown;
    }
}
