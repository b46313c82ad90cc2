/*
 * Presents one OPPO-family model definition as a device profile. It scores a connected device's
 * Bluetooth name against the model and can rebuild itself from remembered product id, capability
 * bitmap and firmware. It also starts a protocol session and wraps it in a controller that owns
 * it. CreateBuiltIn yields one profile per known model, plus the generic fallback.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Transport;
using Microsoft.Extensions.Logging;

namespace EncoDeck.Protocol.Oppo.Models;

public sealed class OppoDeviceProfile : IControllableProfile, IDeviceProfile {
    public OppoDeviceProfile(OppoModelDefinition definition) {
        Definition = definition;
        // Noise options keep the definition's order, while equalizer presets are sorted by their
        // dictionary key.
        NoiseControlOptions = definition.NoiseModes.Select(m => m.Option).ToArray();
        EqualizerPresets = definition.EqualizerPresets.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
    }

    public OppoModelDefinition Definition { get; }

    public string ModelId => Definition.ModelId;

    public string Brand => "oppo";

    public bool IsGeneric => Definition.IsGeneric;

    public string DisplayName => Definition.DisplayName;

    public string ImageKey => Definition.ImageKey;

    public DeviceForm Form => Definition.Form;

    public IDeviceCapabilities Capabilities => Definition.Capabilities;

    public IReadOnlyList<NoiseControlOption> NoiseControlOptions { get; }

    public IReadOnlyList<EqualizerPreset> EqualizerPresets { get; }

    public IReadOnlyList<Guid> ControlServiceUuids => Definition.ServiceUuids;

    /// <summary>
    /// Scoring checks an exact, case-insensitive name match first (100). Only the generic profile
    /// then gets 1 when the name merely contains a hint. Any other name scores 0, so a specific
    /// model always outranks the generic one.
    /// </summary>
    public int MatchScore(DeviceIdentity identity) {
        if (Definition.BluetoothNames.Any(n => string.Equals(n, identity.Name, StringComparison.OrdinalIgnoreCase))) {
            return 100;
        }
        if (Definition.IsGeneric && GenericNameHints.Any(h => identity.Name.Contains(h, StringComparison.OrdinalIgnoreCase))) {
            return 1;
        }
        return 0;
    }

    public static OppoDeviceProfile Remembered(OppoDeviceProfile matched, uint? productId, byte[]? capabilities, int? firmware) {
        // The definition is chosen in this order: the product-id lookup, then the matched
        // definition's Base, then the matched definition itself.
        var definition = (productId is uint id ? OppoModels.FindByProductId(id) : null) ?? matched.Definition.Base ?? matched.Definition;
        // An empty capability array counts as no bitmap.
        var bitmap = capabilities is { Length: > 0 } ? new OppoCapabilityBitmap(capabilities) : null;
        // With nothing to adapt and the same definition, the existing instance is returned instead
        // of a new profile.
        if (bitmap == null && firmware == null && ReferenceEquals(definition, matched.Definition)) {
            return matched;
        }
        return new OppoDeviceProfile(definition.Adapt(bitmap, firmware));
    }

    public IControllableProfile Remember(DeviceState known) =>
        Remembered(this, known.ProductId, known.ControlCapabilities, known.BudFirmware);

    public IDeviceController CreateController(IDuplexByteChannel channel, ControllerContext context) {
        // The session is started before the controller is built, and OwnsSession hands its
        // lifetime to the controller.
        var session = new OppoSession(channel, context.Loggers.CreateLogger<OppoSession>(), context.Time, context.Trace);
        session.Start();
        return new OppoDeviceController(
            session,
            this,
            context.Identity,
            context.Store,
            context.AllowExperimental,
            context.Loggers.CreateLogger<OppoDeviceController>(),
            context.Time
        ) {
            OwnsSession = true,
            KeepAliveInterval = channel.KeepAliveInterval,
            IsLeAudioTransport = channel.IsLeAudioTransport,
        };
    }

    public static IReadOnlyList<IDeviceProfile> CreateBuiltIn() =>
        [.. OppoModels.All.Select(m => new OppoDeviceProfile(m)), new OppoDeviceProfile(OppoModels.GenericOppo)];

    private static readonly string[] GenericNameHints = ["OPPO", "Enco", "OnePlus Buds", "OnePlus Nord Buds", "realme Buds", "DIZO"];
}

/// <summary>
/// Index is the parent node's protocol index. DefaultLevelId is optional and defaults to null.
/// </summary>
public sealed record OppoNoiseParent(
    int Index,
    CapabilitySupport Support,
    string? DefaultLevelId = null
);
