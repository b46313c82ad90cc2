namespace EncoDeck.Protocol.Brands.Huawei;

/// <summary>One selectable noise-control level within a Huawei model's catalogue entry.
/// <see cref="SubMode"/> is the noise frame value for this level; <see cref="LevelId"/> is
/// the model-local identifier, and <see cref="DisplayName"/>/<see cref="ResourceKey"/> name
/// it for presentation.</summary>
public sealed record HuaweiAncLevel(string LevelId, byte SubMode, string DisplayName, string ResourceKey);
