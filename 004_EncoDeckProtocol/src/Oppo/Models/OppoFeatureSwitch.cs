using EncoDeck.Core.Capabilities;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Oppo.Models;

/// <summary>
/// A simple feature switch the device exposes: the <see cref="DeviceToggle"/> that
/// drives it, the firmware feature ID, and how far the feature is supported.
/// </summary>
public sealed record OppoFeatureSwitch(
    DeviceToggle Toggle,
    byte FeatureId,
    CapabilitySupport Support);
