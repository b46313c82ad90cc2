/*
 * Holds the noise-control mode with an optional level id, and per-bud wear and case-lid readings
 * where null means the device did not report them.
 */
namespace EncoDeck.Core.State;

/// <summary>Noise-control mode.</summary>
public sealed record NoiseControlState(NoiseControlMode Mode, string? LevelId = null);

/// <summary>Wear state for each earbud.</summary>
public sealed record WearStatus(
    bool? LeftInEar,
    bool? RightInEar,
    bool? LeftInCase,
    bool? RightInCase,
    bool? CaseLidOpen)
{
    /// <summary>
    /// Null counts as false, so Unknown gives false for both.
    /// </summary>
    public bool AnyInEar => LeftInEar == true || RightInEar == true;
    public bool BothInCase => LeftInCase == true && RightInCase == true;

    public static WearStatus Unknown { get; } = new(null, null, null, null, null);
}
