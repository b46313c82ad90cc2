/*
 * A sealed record holds one earbud model's identifiers, noise modes, equalizer presets, feature
 * switches, gesture rows and limits. Adapt derives a trimmed copy from a capability bitmap and a
 * firmware number, records each trim as a token in Variant, and points Base back at the untrimmed
 * definition. Callers should adapt the base again whenever new bitmap or firmware data arrives.
 * The two lookup methods map reported noise state back to one of the declared NoiseModes.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models
{
    public sealed record OppoModelDefinition
    {
        public bool SupportsLeAudioPairing { get; init; }
        public bool RejectsNoiseChangeOnLeAudio { get; init; }

        public required string ModelId { get; init; }
        public required string DisplayName { get; init; }
        public required string ImageKey { get; init; }
        public DeviceForm Form { get; init; }
        public IReadOnlyList<uint> ProductIds { get; init; } = Array.Empty<uint>();
        public IReadOnlyList<string> BluetoothNames { get; init; } = Array.Empty<string>();
        public IReadOnlyList<Guid> ServiceUuids { get; init; } =
            new[] { OppoServiceUuids.Secondary, OppoServiceUuids.Primary };
        public required DeviceCapabilities Capabilities { get; init; }
        public IReadOnlyList<OppoNoiseMode> NoiseModes { get; init; } = Array.Empty<OppoNoiseMode>();
        public IReadOnlyDictionary<NoiseControlMode, OppoNoiseParent> NoiseModeParents { get; init; } =
            new Dictionary<NoiseControlMode, OppoNoiseParent>();
        public IReadOnlyDictionary<byte, EqualizerPreset> EqualizerPresets { get; init; } =
            new Dictionary<byte, EqualizerPreset>();
        public IReadOnlyDictionary<byte, int> EqualizerMinFirmware { get; init; } =
            new Dictionary<byte, int>();
        public IReadOnlyList<OppoFeatureSwitch> FeatureSwitches { get; init; } = Array.Empty<OppoFeatureSwitch>();

        public IReadOnlyList<byte> FeatureStatusIds { get; init; } = Array.Empty<byte>();
        public IReadOnlyList<byte> SubscribedEvents { get; init; }
        public IReadOnlyList<OppoGestureRow> GestureRows { get; init; } = Array.Empty<OppoGestureRow>();
        public IReadOnlyList<int> NoiseCycleIndices { get; init; } = Array.Empty<int>();
        public bool NoiseCycleShared { get; init; }
        public IReadOnlyDictionary<int, string> NoiseCycleLabels { get; init; } = new Dictionary<int, string>();
        public int NoiseCycleMinimum { get; init; } = 2;
        public IReadOnlyList<int> SpatialTypes { get; init; } = new[] { 0, 1, 2 };
        public IReadOnlyDictionary<int, string> FunctionLabels { get; init; } = new Dictionary<int, string>();
        public (int Min, int Max) PromptVolumeRange { get; init; } = (1, 10);
        public IReadOnlyList<int> GameSoundTypes { get; init; } = Array.Empty<int>();
        public OppoCustomEqualizerSpec? CustomEqualizer { get; init; }
        public bool HasSpatialAudioV2 { get; init; }
        public bool SpatialHiResMutex { get; init; }
        public bool SupportsMultiConnectOperations { get; init; } = true;
        public string Variant { get; init; } = string.Empty;
        /// <summary>
        /// Adapt sets this to the definition it was derived from, so an adapted copy always
        /// forwards back to its original.
        /// </summary>
        public OppoModelDefinition? Base { get; init; }
        /// <summary>
        /// An empty Variant gives ModelId alone; a variant such as "mc0-s2" gives ModelId +
        /// "/mc0-s2".
        /// </summary>
        public string ProfileKey => Variant.Length == 0 ? ModelId : ModelId + "/" + Variant;

        public bool TimeReplyIncludesOffset { get; init; }

        public bool IsGeneric { get; init; }

        /// <summary>
        /// Forwarding to Base means a second call replaces the earlier trims instead of stacking on
        /// them. A null bitmap skips every bitmap check, and a null firmware skips preset
        /// filtering. A generic model is returned as-is, without Base or Variant set.
        /// </summary>
        public OppoModelDefinition Adapt(OppoCapabilityBitmap? capabilities, int? firmware)
        {
            if (Base is not null)
                return Base.Adapt(capabilities, firmware);
            if (IsGeneric)
                return this;

            OppoModelDefinition result = this;
            var tokens = new List<string>();

            if (capabilities is { } bits)
            {
                // Multi-connect operations are turned off only for models that list a
                // multi-connect switch and whose bitmap lacks 1065.
                if (FeatureSwitches.Any(f => f.Toggle == DeviceToggle.DualDeviceConnection)
                    && !bits.Allows(OppoCommand.OperateMultiConnect))
                {
                    result = result with { SupportsMultiConnectOperations = false };
                    tokens.Add("mc0");
                }

                bool spatialV2 = bits.Allows(OppoCommand.SetSpatialAudio);
                if (SpatialTypes.Count > 0 && spatialV2 != HasSpatialAudioV2)
                    result = result with { HasSpatialAudioV2 = spatialV2 };
                // The s1 or s2 token is added for every model with spatial types, even when the
                // flag is unchanged, so the variant always records which spatial path applies.
                if (SpatialTypes.Count > 0)
                    tokens.Add(spatialV2 ? "s2" : "s1");

                if (bits.Allows(OppoCommand.SetGameSound))
                {
                    OppoFeatureSwitch? single = FeatureSwitches.FirstOrDefault(
                        f => f.Toggle == DeviceToggle.SpatialAudio);
                    // The remap applies only when the spatial switch uses feature id 6 and the
                    // model has no hi-res switch. Record == compares by value, so every switch
                    // equal to single moves to id 40. Ids 39 and 40 are appended after the
                    // existing status ids, skipping any already present.
                    if (single is not null && single.FeatureId == 6
                        && FeatureSwitches.All(f => f.Toggle != DeviceToggle.HiRes))
                    {
                        result = result with
                        {
                            FeatureSwitches = FeatureSwitches
                                .Select(f => f == single ? single with { FeatureId = 40 } : f)
                                .ToList(),
                            FeatureStatusIds = FeatureStatusIds
                                .Concat(new byte[] { 39, 40 }
                                    .Where(id => !FeatureStatusIds.Contains(id)))
                                .ToList()
                        };
                        tokens.Add("g40");
                    }
                }

                // The custom equalizer is dropped only when the model defines one; its capability
                // is then marked unsupported with a reason.
                if (CustomEqualizer is not null && !bits.Allows(OppoCommand.SetCustomEqualizer))
                {
                    result = result with
                    {
                        CustomEqualizer = null,
                        Capabilities = result.Capabilities.With(
                            DeviceCapability.CustomEqualizer, CapabilitySupport.Unsupported,
                            "Earbuds do not offer 0x0418.")
                    };
                    tokens.Add("nc");
                }
            }

            // Presets with no minimum-firmware entry are always kept. For example, minimums {3:
            // 200} with firmware 150 drop preset 3. The token lists the surviving keys in
            // ascending order, as in "eq0.1.2".
            if (firmware is int fw && EqualizerMinFirmware.Count > 0)
            {
                result = result with
                {
                    EqualizerPresets = EqualizerPresets
                        .Where(p => !EqualizerMinFirmware.TryGetValue(p.Key, out int min) || fw >= min)
                        .ToDictionary(p => p.Key, p => p.Value)
                };
                tokens.Add("eq" + string.Join('.', result.EqualizerPresets.Keys.Order()));
            }

            // Tokens are joined with '-'. When no token was added, Variant is empty, so ProfileKey
            // equals ModelId even though Base is still set.
            return result with { Variant = string.Join('-', tokens), Base = this };
        }

        /// <summary>
        /// Modes are checked in their declared order, and the first mode with any of its reported
        /// bits set wins. Indices of 32 or more are skipped because a uint has only 32 bits. For
        /// example, a bitmap of 0b100 matches the first mode that lists index 2.
        /// </summary>
        public OppoNoiseMode? FindNoiseModeByReportedBitmap(uint bitmap)
        {
            foreach (OppoNoiseMode mode in NoiseModes)
                foreach (int index in mode.ReportedIndices)
                    if (index < 32 && (bitmap & (1u << index)) != 0)
                        return mode;

            return null;
        }


        /// <summary>
        /// Returns the first declared mode whose option matches the state, or null when none does.
        /// </summary>
        public OppoNoiseMode? FindNoiseMode(NoiseControlState state) =>
            NoiseModes.FirstOrDefault(m => m.Option.Matches(state));
    }
}
