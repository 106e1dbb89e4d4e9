/*
 * Holds an application's status as severity-tagged messages plus a list of feature strings. Three
 * shared instances exist: Offline and Shutdown each carry a single reserved feature string, and
 * the two flags test for that string. Equality compares contents rather than array references.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Api;

public record ConfigurationAppStatus(
    ImmutableArray<ConfigurationAppStatusBit> Informations,
    ImmutableArray<string> Features
)
{
    public static ConfigurationAppStatus Empty { get; } = new(
        ImmutableArray.Create(Array.Empty<ConfigurationAppStatusBit>()),
        ImmutableArray.Create(Array.Empty<string>()));
    
    public static ConfigurationAppStatus Offline { get; } = new(
        ImmutableArray.Create(Array.Empty<ConfigurationAppStatusBit>()),
        ImmutableArray.Create(new [] { "!OFFLINE" }));
    
    public static ConfigurationAppStatus Shutdown { get; } = new(
        ImmutableArray.Create(Array.Empty<ConfigurationAppStatusBit>()),
        ImmutableArray.Create(new [] { "!SHUTDOWN" }));

    /// <summary>
    /// This checks membership only, so a status with other features next to "!OFFLINE" still counts
    /// as offline.
    /// </summary>
    public bool IsOffline => Features.Contains(Offline.Features[0]);
    
    public bool IsShuttingDown => Features.Contains(Shutdown.Features[0]);

    /// <summary>
    /// Compares the contents, as ImmutableArray alone compares by reference.
    /// </summary>
    public virtual bool Equals(ConfigurationAppStatus? other) =>
        other is not null && Informations.SequenceEqual(other.Informations) && Features.SequenceEqual(other.Features);

    /// <summary>
    /// Only the two lengths are hashed, so statuses that Equals finds equal always hash alike, and
    /// statuses that differ only in contents share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Informations.Length, Features.Length);
}

public readonly record struct ConfigurationAppStatusBit(
    LogLevel Severity,
    string Message
);
