/*
 * The kinds of change a configuration unit can undergo.
 */
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Msg;

public enum ConfigurationUnitEvent
{
    Added,
    Removed,
    Written
}
