/*
 * Helpers that fill one model's catalogue. They record capability support with an evidence note,
 * add feature switches, and add plain and parent noise-control modes into caller-owned lists. They
 * also choose the support level for features taken from the realme table. Each noise mode pairs
 * its option with the index used to set it and the indices that report it back.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models;

    internal static partial class OppoCatalog {
        private static void SetSupported(DeviceCapability capability, string evidence, DeviceCapabilities.Builder capabilities) {
            capabilities.Set(capability, CapabilitySupport.Supported, $"Official client configuration: {evidence}");
        }

        private static void AddSwitch(DeviceToggle toggle, byte id, List<OppoFeatureSwitch> switches) {
            switches.Add(new OppoFeatureSwitch(toggle, id, CapabilitySupport.Supported));
        }

        /// <summary>
        /// The index being set is always listed first among the reported indices. For example,
        /// index 2 with alsoReported [5] reports as [2, 5].
        /// </summary>
        private static void AddNoiseMode(NoiseControlMode mode, string? id, string label, string key, int index, int[] alsoReported, List<OppoNoiseMode> modes) {
            modes.Add(new OppoNoiseMode(new NoiseControlOption(mode, id, label, key, CapabilitySupport.Supported), index, [index, .. alsoReported]));
        }

        private static void AddParentMode(
            NoiseControlMode mode,
            string label,
            string key,
            CatalogNoiseNode node,
            List<OppoNoiseMode> modes,
            Dictionary<NoiseControlMode, OppoNoiseParent> parents
        ) {
            // A parent option has a null id. Its reported list holds every child's protocol index
            // and then its own, so a report of any child maps back to this parent. For example,
            // children 3 and 4 under node 1 give [3, 4, 1].
            modes.Add(
                new OppoNoiseMode(
                    new NoiseControlOption(mode, null, label, key, CapabilitySupport.Supported),
                    node.ProtocolIndex,
                    [.. node.Children.Select(c => c.ProtocolIndex), node.ProtocolIndex]
                )
            );
            // The indexer replaces an earlier parent for the same mode instead of throwing on a
            // duplicate.
            parents[mode] = new OppoNoiseParent(node.ProtocolIndex, CapabilitySupport.Supported);
        }

        private static void AddIdsIf(bool condition, byte[] add, List<byte> ids) {
            if (condition) {
                ids.AddRange(add);
            }
        }

        private enum RealmeNoise { None, Plain, Levels, LevelsWithSmart }

        private sealed record RealmeFacts(RealmeNoise Noise, bool Equalizer, bool NoiseConfirmed, bool EqualizerConfirmed);

        /// <summary>
        /// A confirmed table marks the feature SUPPORTED. An unconfirmed one leaves it UNKNOWN, and
        /// the evidence text says which case applies.
        /// </summary>
        internal static (CapabilitySupport Support, string Evidence) RealmeTableSupport(bool confirmed) =>
            confirmed
                ? (CapabilitySupport.Supported, "realme table (QuickBuds), confirmed on hardware by an owner: 0x0404 / 0x010C, 0x0406 / 0x010F.")
                : (CapabilitySupport.Unknown, "realme table (QuickBuds), not yet confirmed on this model's hardware.");
    }

    /// <summary>
    /// SetIndex is the value sent to select the mode. ReportedIndices lists every value the device
    /// may report for it.
    /// </summary>
    public sealed record OppoNoiseMode(NoiseControlOption Option, int SetIndex, IReadOnlyList<int> ReportedIndices);
