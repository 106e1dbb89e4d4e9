/*
 * Pairs a configuration unit's descriptor with the source that reads and writes its settings.
 */
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Configurations;

namespace CynoDex.Configuration.Client;

public record LocalConfigurationUnit(
    ConfigurationUnitDescriptor Descriptor,
    IEffortlessConfigurationSource Source);
