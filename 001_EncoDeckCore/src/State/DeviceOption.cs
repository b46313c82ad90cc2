namespace EncoDeck.Core.State;

/// <summary>A single enumerated choice for a <see cref="DeviceOption"/>.</summary>
public sealed record DeviceOptionChoice(int Value, string LabelKey, string? Argument = null);

/// <summary>
/// A device option as defined by the device data - generic, with no model-specific names.
/// Either an enumerated set of <see cref="Choices"/>, or an integer <see cref="Minimum"/>/<see
/// cref="Maximum"/> range.
/// </summary>
public sealed record DeviceOption(
    string Id,
    string LabelKey,
    int Value,
    IReadOnlyList<DeviceOptionChoice> Choices,
    int Order = 0)
{
    /// <summary>Resource key for an optional description of this option.</summary>
    public string? DescriptionKey { get; init; }

    /// <summary>Lower bound of an integer-range (sensitivity-style) option.</summary>
    public int Minimum { get; init; }

    /// <summary>Upper bound of an integer-range (sensitivity-style) option.</summary>
    public int Maximum { get; init; }

    /// <summary>True when this is an integer-range (sensitivity-style) option rather than an enum.</summary>
    public bool IsRange => Choices.Count == 0 && Maximum > Minimum;

    /// <summary>Whether <paramref name="value" /> is accepted by this option.</summary>
    public bool Accepts(int value) => IsRange
        ? value >= Minimum && value <= Maximum
        : Choices.Any(c => c.Value == value);
}
