/*
 * Models what a headphone device reports: equalizer presets, a battery observation for each
 * component, and a bridge audio stream. BatteryStatus is immutable. With returns a copy with one
 * component replaced, and both Get and With treat any component other than Left or Right as Case.
 * CodecDisplay.Resolve reads a DeviceState through an ordered chain of checks and returns the
 * first that matches, so the order of the checks decides which label wins.
 */
using EncoDeck.Core.Devices;

namespace EncoDeck.Core.State;

/// <summary>One equalizer band: a centre frequency and a gain, in dB.</summary>
public sealed record EqualizerBand(int FrequencyHz, int Gain);

/// <summary>A custom equalizer preset.</summary>
public sealed record CustomEqualizer(
    int Id,
    string Name,
    int MinGain,
    int MaxGain,
    bool IsSelected,
    IReadOnlyList<EqualizerBand> Bands);

/// <summary>
/// Battery of a single component. Level and charging state may each be unknown.
/// </summary>
public sealed record BatteryReading(int? Level, bool? IsCharging = null)
{
    /// <summary>Nothing reported yet.</summary>
    public static BatteryReading Unknown { get; } = new(null, null);

    /// <summary>Whether the level is a valid percentage.</summary>
    public bool HasLevel => Level is >= 0 and <= 100;
}

/// <summary>Battery of every component a device reports, each with its own link's observation time.</summary>
public sealed record BatteryStatus(
    Observed<BatteryReading>? Left,
    Observed<BatteryReading>? Right,
    Observed<BatteryReading>? Case)
{
    /// <summary>Nothing reported yet.</summary>
    public static BatteryStatus Unknown { get; } = new(null, null, null);

    /// <summary>The observation of one component, if any.</summary>
    public Observed<BatteryReading>? Get(BatteryComponent component) => component switch
    {
        BatteryComponent.Left => Left,
        BatteryComponent.Right => Right,
        _ => Case,
    };

    /// <summary>This status with one component's observation replaced.</summary>
    public BatteryStatus With(BatteryComponent component, Observed<BatteryReading> reading) => component switch
    {
        BatteryComponent.Left => this with { Left = reading },
        BatteryComponent.Right => this with { Right = reading },
        _ => this with { Case = reading },
    };

    /// <summary>The lowest valid level across the earbuds.</summary>
    public int? LowestEarbudLevel
    {
        get
        {
            // A null level or one outside 0 to 100 counts as missing, so it never lowers the
            // result; for example, left 40 and right 150 gives 40.
            int? left = Left?.Value.HasLevel == true ? Left.Value.Level : null;
            int? right = Right?.Value.HasLevel == true ? Right.Value.Level : null;
            // With neither level valid the result is null, with one valid it is that one, and with
            // 30 and 55 it is 30.
            return (left, right) is (null, null) ? null
                : left is null ? right
                : right is null ? left
                : Math.Min(left.Value, right.Value);
        }
    }
}

/// <summary>
/// The audio stream of a bridge connection. <paramref name="CanCarryControl"/> tells whether
/// control frames can be sent over it.
/// </summary>
public sealed record BridgeAudioLink(
    bool IsStreaming,
    string Codec,
    int BitrateKbps,
    int SampleRate,
    string Profile,
    bool CanCarryControl = false);

/// <summary>
/// The codec row shown for a device.
/// </summary>
public sealed record CodecDisplay(CodecDisplayKind Kind, string? Codec = null)
{
    /// <summary>
    /// These are compared case-insensitively with the state's A2dpDriver; a driver matching
    /// WindowsA2dpDriver falls through to the Windows codec checks.
    /// </summary>
    public const string WindowsA2dpDriver = "BthA2dp";
    public const string LhdcA2dpDriver = "lhdc-transport";

    /// <summary>The codec row for <paramref name="state"/>; Kind None when no codec row shows.</summary>
    public static CodecDisplay Resolve(DeviceState state)
    {
        // Only Bluetooth devices get a codec row; a null Device also yields None.
        if (state.Device is not { Transport: EncoDeck.Core.Devices.DeviceTransport.Bluetooth })
            return new(CodecDisplayKind.None);

        var bridge = state.Bridge;
        // A streaming bridge is checked before the link, so it shows even when Connection reports
        // no link; a blank codec gives UnknownBridgeStream, otherwise the trimmed name.
        if (bridge is { IsStreaming: true })
            return string.IsNullOrWhiteSpace(bridge.Codec)
                ? new(CodecDisplayKind.UnknownBridgeStream)
                : new(CodecDisplayKind.BridgeStream, bridge.Codec.Trim());

        if (!state.Connection.IsLinkUp())
            return new(CodecDisplayKind.None);

        // LE Audio is checked before LinkViaBridge, so an LE link through a bridge still shows
        // LeLink.
        if (state.IsLeAudio)
            return new(CodecDisplayKind.LeLink);

        // A bridge link that is not streaming shows no row, ahead of every driver check.
        if (state.LinkViaBridge)
            return new(CodecDisplayKind.None);

        var driver = state.A2dpDriver;
        // A null or empty driver, or one matching WindowsA2dpDriver in any case, falls through;
        // lhdc-transport gets the fixed LHDC V5 label, and any other name gives A2dpOtherDriver.
        if (driver is { Length: > 0 } && !driver.Equals(WindowsA2dpDriver, StringComparison.OrdinalIgnoreCase))
            return driver.Equals(LhdcA2dpDriver, StringComparison.OrdinalIgnoreCase)
                ? new CodecDisplay(CodecDisplayKind.LhdcStream, "LHDC V5")
                : new CodecDisplay(CodecDisplayKind.A2dpOtherDriver);

        // The Windows codec is used only when logging is on; with logging on but an empty or null
        // codec, the row is A2dpNotLogged.
        if (!state.WindowsCodecLogged)
            return new(CodecDisplayKind.A2dpLogOff);

        return state.WindowsCodec is { Length: > 0 } wc
            ? new CodecDisplay(CodecDisplayKind.WindowsStream, wc)
            : new CodecDisplay(CodecDisplayKind.A2dpNotLogged);
    }
}
