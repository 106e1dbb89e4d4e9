/*
 * Carries a freshly built unit handle and the change notice when the server forwards a
 * configuration change broadcast.
 */
using CynoDex.Configuration.Msg;

namespace CynoDex.Configuration.Server
{
    public class UnitChangedEventArgs : EventArgs
    {
        public UnitChangedEventArgs(IRemoteConfigurationUnit unit, ConfigurationUnitEvent change)
        {
            Unit = unit;
            Change = change;
        }

        public IRemoteConfigurationUnit Unit { get; }
        public ConfigurationUnitEvent Change { get; }
    }
}
