/*
 * Holds the fixed values of the link: frame layout, vendor ids, the handshake version, the byte
 * values of noise modes, sub-commands and source link states, and the service UUIDs for the
 * classic and GATT transports.
 */
namespace EncoDeck.Protocol.Brands.Vivo;

/// <summary>
/// A header and a full payload together take 8 + 254 = 262 bytes. DeepXCustomEffect is the same 16
/// that NormalizeReportedEffect turns into null.
/// </summary>
internal static class VivoConstants
{
    /// <summary>The 0xFF preamble each frame begins with.</summary>
    public const byte Preamble = 0xFF;

    /// <summary>GAIA vendor id (0x00A).</summary>
    public const ushort GaiaVendor = 10;

    /// <summary>Vendor id of the brand's own command family - 0x01B.</summary>
    public const ushort VivoVendor = 27;

    /// <summary>GAIA version the handshake negotiates.</summary>
    public const byte HandshakeVersion = 4;

    /// <summary>Length of a frame header.</summary>
    public const int HeaderLength = 8;

    /// <summary>Largest payload of a single frame.</summary>
    public const int MaxPayload = 254;

    // Noise modes.
    public const byte NoiseModeAnc = 0;
    /// <summary>
    /// Noise modes are not ordered by strength: 0 is ANC, 1 is off and 2 is transparency.
    /// </summary>
    public const byte NoiseModeOff = 1;
    public const byte NoiseModeTransparency = 2;

    /// <summary>The effect id the device reports for its custom DeepX mode.</summary>
    public const byte DeepXCustomEffect = 16;

    // Sub-command ids of the long-press and noise-cycle parameters.
    public const byte LongPressSubCommand = 3;
    public const byte NoiseCycleSubCommand = 5;

    /// <summary>Base id of the right bud's double-tap actions.</summary>
    public const byte RightDoubleTapBase = 16;

    /// <summary>Link states of a source device entry.</summary>
    public const byte SourceDisconnected = 0;
    /// <summary>
    /// Values rise from 0 (disconnected) through 1 (connected) to 2 (active).
    /// </summary>
    public const byte SourceConnected = 1;
    /// <summary>The source the audio is actively streamed from.</summary>
    public const byte SourceActive = 2;

    /// <summary>Classic SPP service.</summary>
    public static readonly Guid ServiceUuid =
        new("00000837-D102-11E1-9B23-00025B00A5A5");

    /// <summary>GAIA GATT service.</summary>
    public static readonly Guid GattServiceUuid =
        new("00001100-D102-11E1-9B23-00025B00A5A5");
}
