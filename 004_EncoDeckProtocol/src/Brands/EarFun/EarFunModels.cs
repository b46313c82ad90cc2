/*
 * Holds the catalog of known models, each a record with an id, display name, protocol-family flag,
 * variant and a space-separated feature string, and maps advertised device names back to a model.
 * Feature strings join a family base set with per-model extras. Has splits that string on single
 * spaces with ordinal comparison, except for two keys that are decided by id and by form. Named
 * normalizes the incoming name and each catalog entry the same way and returns the first hit in
 * list order.
 */
namespace EncoDeck.Protocol.Brands.EarFun;

using System.Collections.Immutable;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Transport;

/// <summary>A known EarFun/Enhancetech model: name plus a protocol family. GAIA models use GAIA
/// commands, the rest the native command set. <c>ef</c> is the shared native dialect.</summary>
public sealed record EarFunModel(
    string Id,
    string Name,
    bool Gaia,
    string Variant,
    string Features,
    bool Headphones = false)
{
    /// <summary>Stable model key: image lookups, connection multiplicity, probe guesses.</summary>
    public string ModelId => "earfun-" + Id.ToLowerInvariant().Replace('_', '-');

    /// <summary>Feature check by key - <c>keys</c> long-press mapping, <c>noise</c>,
    /// <c>game</c>, <c>dual</c>, <c>ANC lock</c> (<c>lock</c>), <c>ldac</c>, <c>prompt</c>, <c>find</c>, <c>quality</c>, <c>ear</c>,
    /// <c>list</c>, <c>spatial</c>.</summary>
    public bool Has(string feature) => feature switch
    {
        "keys" => this.Id != "HP1000",
        "lock" => !this.Headphones,
        _ => Features.Split(' ').Contains(feature, System.StringComparer.Ordinal),
    };

    /// <summary>TW700/TW700AI/TW800 share the <c>tw700</c> variant.</summary>
    public bool Tw700 => this.Variant == "tw700";
}

/// <summary>Every known EarFun/Enhancetech model.</summary>
public static class EarFunProfiles
{
    /// <summary>Feature keys shared per model family.</summary>
    private const string QccFeatures = "noise game dual prompt find mic quality ear list aptx"; // QCC
    /// <summary>
    /// Each base set is joined to a suffix that starts with a space, so the single-space split in
    /// Has sees every key as a separate token. A key listed twice only repeats a token and does not
    /// change any check.
    /// </summary>
    private const string EfFeatures = "game dual prompt find quality autooff"; // ef

    /// <summary>
    /// Order matters because Named returns the first match, so when two entries normalize to the
    /// same name or id the earlier one wins. The trailing true marks headphones, which also makes
    /// Has("lock") false for them.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<EarFunModel> Models { get; } =
    [
        new("TW600", "EarFun Air Pro 4", true, "tw600", QccFeatures + " sub ambient ldac dualrestart"),
        new("TW700", "EarFun Air Pro 4+", true, "tw700", QccFeatures + " autooff sub ambient play ldac dualrestart"),
        new("TW700AI", "EarFun Air Pro 4+AI", true, "tw700", QccFeatures + " autooff sub ambient play ldac dualrestart"),
        new("TW800", "EarFun Air Pro 5", true, "tw700", QccFeatures + " autooff sub ambient play ldac dualrestart"),
        new("TW500", "EarFun Air Pro 3", true, "qcc", QccFeatures + " sub"),
        new("TW500_3072", "EarFun Air Pro 3 (3072)", true, "qcc", QccFeatures + " sub"),
        new("TW400", "EarFun Free Pro 3", true, "qcc", QccFeatures + " sub"),
        new("TWA01", "EarFun Air S", true, "qcc", "noise game"),
        new("TW201", "EarFun Air S (TW201)", true, "qcc", "noise game"),
        new("ATVEL_TW201", "ATVEL Tune S5 ProX", true, "qcc", "noise game"),
        new("TW101S", "EarFun Free 2S", true, "qcc", "game"),
        new("HP1000", "EarFun Wave Pro X", true, "hp1000", "noise game dual prompt quality autooff sub ambient list play ldac aptx dualrestart", true),
        new("TW220", "EarFun Air 2 NC", false, "ef", EfFeatures + " noise spatial ldac"),
        new("TW220_VDL", "EarFun Air 2 NC (VDL)", false, "ef", EfFeatures + " noise spatial ldac"),
        new("TW205", "EarFun Air Life", false, "tw205", "game find autooff"),
        new("TW230", "EarFun Air Pro 4i", false, "tw230", EfFeatures + " noise sub ambient ldac dualrestart"),
        new("OW100", "EarFun OpenJump", false, "ef", EfFeatures + " spatial list ldac"),
        new("OW100_NEW", "EarFun OpenJump (新)", false, "ef", EfFeatures + " spatial list ldac"),
        new("CW100", "EarFun Clip", false, "cw100", EfFeatures + " list ldac dualrestart dualrestartoff"),
        new("CW200", "EarFun Clip 2", false, "cw200", EfFeatures + " list ldac dualrestart noresend"),
        new("HP201", "EarFun Wave Life", false, "head", "noise game dual autooff list connectedonly", true),
        new("HP220", "EarFun Tune Pro", false, "head", "noise game dual autooff spatial list", true),
        new("HP300", "EarFun Wave Pro 2", false, "head", "noise game dual autooff spatial list", true),
    ];

    /// <summary>
    /// Builds one profile per catalog entry, in catalog order, each with no observed-command set,
    /// so its Confirmed always returns false.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<IDeviceProfile> CreateBuiltIn() => [.. Models.Select(m => (IDeviceProfile)new EarFunProfile(m))];

    /// <summary>
    /// Applies default Unicode normalization, removes every whitespace character, then upper-cases
    /// with the invariant culture; for example "Air Pro 4+" becomes "AIRPRO4+".
    /// </summary>
    private static string Normalize(string name) => string.Concat(name.Normalize().Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    public static EarFunModel? Named(string name)
    {
        // Besides an exact name or id, the TW700 and TW700AI entries also match when "+" is
        // spelled out: a name ending "4 Plus" normalizes to the same key as the catalog name with
        // "+" replaced by " Plus". Returns null when nothing matches.
        string n = Normalize(name);
        return Models.FirstOrDefault(m =>
            Normalize(m.Name) == n || Normalize(m.Id) == n
            || ((m.Id is "TW700" or "TW700AI") && Normalize(m.Name.Replace("+", " Plus", System.StringComparison.Ordinal)) == n));
    }
}
