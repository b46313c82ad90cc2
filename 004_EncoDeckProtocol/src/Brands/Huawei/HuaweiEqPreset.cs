namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>One named EQ preset belonging to a Huawei model's tuning.
/// <see cref="ProtocolId"/> is the number carried on the wire for this preset;
/// <see cref="PresetId"/> is the model-local presentation ID.</summary>
public sealed record HuaweiEqPreset(byte ProtocolId, string PresetId, string DisplayName, string ResourceKey);
