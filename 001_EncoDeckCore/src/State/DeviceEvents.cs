/*
 * Defines the provenance attached to every reading: a value paired with its timestamp and the
 * StateSource it came from, plus a helper that builds one with the type inferred.
 */
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;

namespace EncoDeck.Core.State;

/// <summary>Where an observation came from. Drives how it is displayed.</summary>
public enum StateSource
{
    /// <summary>Confirmed by an active read in this session.</summary>
    Read = 0,
    /// <summary>Pushed by the device unprompted.</summary>
    Event = 1,
    /// <summary>Confirmed by the device after one of OUR writes.</summary>
    WriteConfirmed = 2,
    /// <summary>Assumed because we just wrote it and have not confirmed.</summary>
    OptimisticWrite = 3,
    /// <summary>Loaded from the local store; not confirmed this session.</summary>
    Cache = 4
}

/// <summary>A value together with when and how it was learned.</summary>
/// <remarks>
/// Staleness is an absolute age, not a peer comparison.
/// </remarks>
public sealed record Observed<T>(T Value, DateTimeOffset Timestamp, StateSource Source)
{
    public TimeSpan Age(DateTimeOffset now) => now - Timestamp;

    /// <summary>
    /// Cache readings are always stale, whatever their age. Otherwise a reading taken at 10:00 is
    /// stale at 10:05 under a two-minute limit, but not under a ten-minute one.
    /// </summary>
    public bool IsStale(DateTimeOffset now, TimeSpan maxAge) =>
        Source == StateSource.Cache || Age(now) > maxAge;

    /// <summary>
    /// Optimistic writes and cached values are unconfirmed; only values the device itself reported
    /// count.
    /// </summary>
    public bool IsConfirmed => Source is StateSource.Read or StateSource.Event
                                       or StateSource.WriteConfirmed;
}

/// <summary>Helpers for constructing observations.</summary>
public static class Observed
{
    public static Observed<T> From<T>(
        T value,
        DateTimeOffset timestamp,
        StateSource source = StateSource.Read) =>
        new(value, timestamp, source);
}
