/*
 * Turns decoded frames into feature state. Each TryParse method first checks that the frame
 * answers its own request with a zero status byte, then reads fixed offsets and range-checks them.
 * On any mismatch it leaves its out value at an empty default and returns false. The
 * custom-equalizer and source-device readers leave the list layout to OppoParsers and only remap
 * its entries, reversing device addresses through ReverseAddress. EncodeCustomEqualizer writes the
 * same preset record in the other direction.
 */
using System.Text;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo;

/// <summary>
/// Decoders for the feature responses (spatial mode, game sound, prompt volume,
/// bass, key functions, fit test, preferred device, head motion, LE Audio
/// switches, custom equalizers, source devices). Each only interprets a response
/// to its own command; malformed or unrelated frames return false. The one
/// write-side primitive the profile needs (the custom-EQ record) is exposed via
/// <see cref="EncodeCustomEqualizer"/>.
/// </summary>
public static class OppoFeatureParsers
{
    /// <summary>
    /// A match needs the command to equal ResponseOf the request, at least minLength bytes and a
    /// zero status at payload[0]. minLength counts that status byte, so each caller asks for one
    /// byte more than the last offset it reads.
    /// </summary>
    private static bool IsOkResponse(OppoFrame frame, ushort request, int minLength)
        => frame.Command == OppoCommand.ResponseOf(request)
            && frame.Payload.Length >= minLength
            && frame.Payload[0] == 0;

    // 0x012A [mode]: 0 off, 1 stereo, 2 dolby.
    public static bool TryParseSpatialType(OppoFrame frame, out SpatialAudioMode mode)
    {
        mode = default;
        // Values above SpatialAudioMode.HeadTracking are rejected, so the cast below only ever yields 0,
        // 1 or 2.
        if (!IsOkResponse(frame, OppoCommand.QuerySpatialType, 2) ||
            frame.Payload[1] > (byte)SpatialAudioMode.HeadTracking)
        {
            return false;
        }

        mode = (SpatialAudioMode)frame.Payload[1];
        return true;
    }

    // 0x012B [(切换 or 设置)=0, mode, n × feature].
    public static bool TryParseGameSound(OppoFrame frame, out GameSoundState state)
    {
        state = new GameSoundState(0, []);
        var payload = frame.Payload;
        if (!IsOkResponse(frame, OppoCommand.QueryGameSound, 3))
        {
            return false;
        }

        // payload[2] counts the feature bytes after it. For example, [0, 1, 2, 5, 7] gives mode 1
        // and features {5, 7}, while a count larger than the bytes present fails.
        var count = payload[2];
        if (payload.Length < 3 + count)
        {
            return false;
        }

        state = new GameSoundState(payload[1], payload.AsSpan(3, count).ToArray().Select(b => (int)b).ToArray());
        return true;
    }

    // 0x0130 [volume 1–10].
    public static bool TryParsePromptVolume(OppoFrame frame, out int volume)
    {
        volume = 0;
        if (!IsOkResponse(frame, OppoCommand.QueryPromptVolume, 2))
        {
            return false;
        }

        volume = frame.Payload[1];
        // An out-of-range volume is still written to the out value, but the call reports false.
        return volume is >= 1 and <= 10;
    }

    // 0x0124 (get, 4 payload bytes) / 0x0508 (event, 3 payload bytes, no status):
    // [minGain i8, maxGain i8, currentGain i8]. minGain > maxGain is invalid and ignored.
    public static bool TryParseBassEngine(OppoFrame frame, out BassEngineState state)
    {
        state = new BassEngineState(0, 0, 0);
        var payload = frame.Payload;
        int offset;
        // The get response carries a status byte, so its triple starts at offset 1; the change
        // event has none and starts at offset 0.
        if (IsOkResponse(frame, OppoCommand.QueryBassEngine, 4))
        {
            offset = 1;
        }
        else if (frame.Command == OppoCommand.BassEngineChangedNotification && payload.Length >= 3)
        {
            offset = 0;
        }
        else
        {
            return false;
        }

        // Each byte is reinterpreted as signed, so 0xF4 reads as -12.
        var min = (sbyte)payload[offset];
        var max = (sbyte)payload[offset + 1];
        var level = (sbyte)payload[offset + 2];
        if (min > max)
        {
            return false;
        }

        // A current gain outside the range is pulled into it rather than rejected: with min -6 and
        // max 6, a level of 9 gives 6.
        state = new BassEngineState(min, max, Math.Clamp(level, min, max));
        return true;
    }

    // 0x0108 [0, n, n × 4 {ear, earSound, gesture, function}]. An entry whose ear
    // or gesture byte is not a known value is skipped.
    public static bool TryParseKeyFunctions(
        OppoFrame frame,
        out IReadOnlyList<KeyFunction> functions)
    {
        functions = [];
        var payload = frame.Payload;
        if (!IsOkResponse(frame, OppoCommand.QueryTouchControls, 2))
        {
            return false;
        }

        var count = payload[1];
        // Entries are four bytes each after the status and count bytes, so a count of 2 needs at
        // least 10 bytes. A count of zero counts as a failed response.
        if (count == 0 || payload.Length < 2 + (count * 4))
        {
            return false;
        }

        var parsed = new List<KeyFunction>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = 2 + (index * 4);
            // An unknown ear or gesture drops only that entry, so the list can be empty and the
            // call still return true.
            if (!Enum.IsDefined((EarSide)payload[offset]) ||
                !Enum.IsDefined((GestureAction)payload[offset + 2]))
            {
                continue;
            }

            parsed.Add(new KeyFunction(
                (EarSide)payload[offset],
                payload[offset + 1],
                (GestureAction)payload[offset + 2],
                payload[offset + 3]));
        }

        functions = parsed;
        return true;
    }

    // 0x0204 [4, 2 × {side, result}]; side 1=L, 2=R; result 1=Well fit, 0=Not fit,
    // 6=Wearing Detection Off; other → Unknown. A side not reported stays default.
    public static bool TryParseFitTest(OppoFrame frame, out FitTestResult result)
    {
        result = new FitTestResult(default, default);
        var payload = frame.Payload;
        // Five bytes are required so that both side/result pairs after the leading 4 are present.
        if (frame.Command != OppoCommand.DeviceEvent || payload.Length < 5 || payload[0] != 4)
        {
            return false;
        }

        var left = default(FitQuality);
        var right = default(FitQuality);
        // The loop visits only indexes 1 and 3. For example, [4, 1, 1, 2, 0] sets left to Good and
        // right to Poor. A side byte other than 1 or 2 is ignored.
        for (var index = 1; index + 1 < payload.Length && index <= 3; index += 2)
        {
            var quality = payload[index + 1] switch
            {
                1 => FitQuality.Good,
                0 => FitQuality.Poor,
                6 => FitQuality.Failed,
                _ => FitQuality.Unknown,
            };
            if (payload[index] == 1)
            {
                left = quality;
            }
            else if (payload[index] == 2)
            {
                right = quality;
            }
        }

        result = new FitTestResult(left, right);
        return true;
    }

    // 0x0132 [status, 0x02, bonded flag, MAC] → the preferred device's address.
    public static bool TryParsePreferredDevice(OppoFrame frame, out PreferredDeviceState state)
    {
        state = new PreferredDeviceState(null);
        var payload = frame.Payload;
        if (!IsOkResponse(frame, OppoCommand.QueryPriorityDevice, 3) || payload[1] != 2)
        {
            return false;
        }

        // A zero bonded flag, or no room for six address bytes at offsets 3 to 8, is still a valid
        // reply and yields a null address.
        if (payload[2] == 0 || payload.Length < 9)
        {
            return true; // binding removed / not bonded
        }

        // The address arrives in reverse byte order and is flipped into display order.
        state = new PreferredDeviceState(ReverseAddress(payload.AsSpan(3, 6)));
        return true;
    }

    // 0x0134 [status, type 0 or 1].
    public static bool TryParseHeadMotionType(OppoFrame frame, out int type)
    {
        type = 0;
        if (!IsOkResponse(frame, OppoCommand.QueryHeadMotionType, 2))
        {
            return false;
        }

        type = frame.Payload[1];
        return type is 0 or 1;
    }

    // 0x0136 [status, flags]: bits 0, 1 and 2 are the three switches.
    public static bool TryParseLeAudioSwitch(OppoFrame frame, out LeAudioSwitchState state)
    {
        state = new LeAudioSwitchState(false, false, false);
        if (!IsOkResponse(frame, OppoCommand.QueryLeBrSwitch, 2))
        {
            return false;
        }

        // For example, flags 0b101 turns on the first and third switches and leaves the second
        // off.
        var flags = frame.Payload[1];
        state = new LeAudioSwitchState(
            (flags & (1 << 0)) != 0,
            (flags & (1 << 1)) != 0,
            (flags & (1 << 2)) != 0);
        return true;
    }

    // 0x0122 (the 0x0506 broadcast is normalized to the same status-first shape
    // here): the equalizer list, mapped to custom-EQ presets.
    public static bool TryParseCustomEqualizers(
        OppoFrame frame,
        out IReadOnlyList<CustomEqualizer> presets)
    {
        presets = [];
        var candidate = frame;
        // The broadcast lacks the status byte. A zero is prepended and the command swapped for the
        // list response, so the shared list parser accepts it. The sequence is kept.
        if (frame.Command == OppoCommand.CustomEqualizerChangedNotification)
        {
            candidate = new OppoFrame(
                OppoCommand.ResponseOf(OppoCommand.QueryEqualizerList),
                frame.Sequence,
                [0x00, .. frame.Payload]);
        }

        if (!OppoParsers.TryParseEqualizerList(candidate, out var list))
        {
            return false;
        }

        // Bands are copied into new arrays, so the presets share no arrays with the parsed list.
        presets = list.Select(e => new CustomEqualizer(
            e.Id,
            e.Name,
            e.MinGain,
            e.MaxGain,
            e.IsSelected,
            e.Bands.Select(b => new EqualizerBand(b.Frequency, b.Gain)).ToArray())).ToArray();
        return true;
    }

    // Each source device's little-endian MAC reversed to display order,
    // sorted this-device first then connected.
    public static bool TryParseSourceDevices(OppoFrame frame, out IReadOnlyList<SourceDevice> devices)
    {
        devices = [];
        if (!OppoParsers.TryParseSourceDevices(frame, out var entries))
        {
            return false;
        }

        devices = entries
            .Select(d => new SourceDevice(
                ReverseAddress(d.AddressLittleEndian),
                d.Name,
                d.State,
                d.IsCurrentHost,
                d.IsAudioActive,
                d.DeviceType))
            // C# OrderBy is stable: this-device first, then connected, order kept.
            .OrderByDescending(d => d.IsThisDevice)
            .ThenByDescending(d => d.IsConnected)
            .ToArray();
        return true;
    }

    public static byte[] ReverseAddress(ReadOnlySpan<byte> address)
    {
        // The reversal works on a copy, so the caller's span is left unchanged.
        var reversed = address.ToArray();
        Array.Reverse(reversed);
        return reversed;
    }

    // [action, minSigned, maxSigned, id, nameLen, name, n,
    //  n×(freqLE,gainSigned)]. Name ≤ 255 UTF-8 bytes.
    public static byte[] EncodeCustomEqualizer(byte action, CustomEqualizer preset)
    {
        var name = Encoding.UTF8.GetBytes(preset.Name);
        // The name length goes out as one byte, so the cap applies to the UTF-8 byte count, not
        // the character count.
        if (name.Length > 255)
        {
            throw new ArgumentException("Preset name too long.");
        }

        // Gains are written as two's-complement bytes, so -12 becomes 0xF4.
        var bytes = new List<byte>
        {
            action,
            unchecked((byte)(sbyte)preset.MinGain),
            unchecked((byte)(sbyte)preset.MaxGain),
            unchecked((byte)preset.Id),
            unchecked((byte)name.Length),
        };
        bytes.AddRange(name);
        bytes.Add(unchecked((byte)preset.Bands.Count));
        foreach (var band in preset.Bands)
        {
            // Frequency is written low byte first, so 1000 Hz becomes E8 03.
            bytes.Add(unchecked((byte)band.FrequencyHz));
            bytes.Add(unchecked((byte)(band.FrequencyHz >> 8)));
            // Each band gain is clamped to the preset's own min/max before encoding.
            bytes.Add(unchecked((byte)(sbyte)Math.Clamp(band.Gain, preset.MinGain, preset.MaxGain)));
        }

        return [.. bytes];
    }
}
