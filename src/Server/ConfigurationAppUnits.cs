/*
 * Pairs one remote app handle with the unit handles fetched together with it.
 */
using System.Collections.Generic;

namespace CynoDex.Configuration.Server
{
    public record ConfigurationAppUnits(IRemoteConfigurationApp Application, IReadOnlyCollection<IRemoteConfigurationUnit> Units);
}
