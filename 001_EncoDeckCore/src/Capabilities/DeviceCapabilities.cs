/*
 * Holds an immutable map from capability to support entry. The map is built once through a Builder
 * or derived from another instance with With. A capability that was never recorded falls back to a
 * shared Unknown entry, so Get never returns null.
 */
using System.Collections.Frozen;

namespace EncoDeck.Core.Capabilities;

public sealed class DeviceCapabilities : IDeviceCapabilities
{
    private static readonly CapabilityEntry UnknownEntry = new(
        CapabilitySupport.Unknown,
        "No evidence collected.");

    private readonly FrozenDictionary<DeviceCapability, CapabilityEntry> _entries;

    private DeviceCapabilities(
        IDictionary<DeviceCapability, CapabilityEntry> entries)
    {
        _entries = entries.ToFrozenDictionary();
    }

    public static DeviceCapabilities Empty { get; } = new(
        new Dictionary<DeviceCapability, CapabilityEntry>());

    public CapabilityEntry Get(DeviceCapability capability)
        => _entries.TryGetValue(capability, out var entry) ? entry : UnknownEntry;

    /// <summary>
    /// Walks every enum value rather than only the stored ones. It therefore always yields one pair
    /// per capability, with Unknown filling any gaps.
    /// </summary>
    public IEnumerable<KeyValuePair<DeviceCapability, CapabilityEntry>> All
        => Enum.GetValues<DeviceCapability>().Select(
            c => new KeyValuePair<DeviceCapability, CapabilityEntry>(c, Get(c)));

    /// <summary>
    /// Copies the current entries, replaces or adds one, and returns a new instance. The original
    /// instance stays unchanged.
    /// </summary>
    public DeviceCapabilities With(
        DeviceCapability capability,
        CapabilitySupport support,
        string evidence)
        => new(new Dictionary<DeviceCapability, CapabilityEntry>(_entries)
        {
            [capability] = new(support, evidence)
        });

    public sealed class Builder
    {
        private readonly Dictionary<DeviceCapability, CapabilityEntry> _entries = new();

        public Builder Set(
            DeviceCapability capability,
            CapabilitySupport support,
            string evidence)
        {
            // Setting the same capability twice keeps the last value.
            _entries[capability] = new CapabilityEntry(support, evidence);
            return this;
        }

        /// <summary>
        /// ToFrozenDictionary copies the entries, so later Set calls on this builder do not change
        /// instances already built.
        /// </summary>
        public DeviceCapabilities Build() => new(_entries);
    }

    public static Builder CreateBuilder() => new();
}
