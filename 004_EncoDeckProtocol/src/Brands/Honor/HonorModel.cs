namespace EncoDeck.Protocol.Brands.Honor;

/// <summary>HONOR earbud product families and their MBB capability branches.</summary>
public sealed record HonorModel(string ProductId, string DisplayName, string[] Aliases, bool Mbb, bool Noise, bool Wear, bool Dual, bool Eq, bool AncLevels = false, bool Choice = false);
