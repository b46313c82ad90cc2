/*
 * Describes one gesture row. Button is computed from IsCallControl when the record is built (6 if
 * true, otherwise 1), and an initializer can override it. IsWritten is false whenever
 * AllowedFunctions is empty.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>One gesture row: which button it lives on and which functions the firmware allows for it.</summary>
public sealed record OppoGestureRow(
    GestureAction Action,
    bool IsCallControl,
    IReadOnlyList<int> AllowedFunctions,
    string ResourceKey)
{
    /// <summary>Write button: 6 = call control, 1 = track.</summary>
    public int Button { get; init; } = IsCallControl ? 6 : 1;

    public bool BothEars { get; init; }
    /// <summary>
    /// Null unless an object initializer sets it, because the constructor never assigns it.
    /// </summary>
    public int? DefaultFunction { get; init; }

    public bool EditsNoiseCycle { get; init; }

    /// <summary>Whether the gesture is editable at all.</summary>
    public bool IsWritten => AllowedFunctions.Count > 0;
}
