/*
 * Supplies status lines on request and signals when they change.
 */
using CynoDex.Configuration.Api;

namespace CynoDex.Configuration.Features;

public interface IStatusReporter
{
    event EventHandler? TriggerStatusChanged;
    Task<IEnumerable<ConfigurationAppStatusBit>> GetStatusAsync();
}
