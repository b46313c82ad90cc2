/*
 * Builds the band equalizer for EarFun models: it picks a model family from the model id and gives
 * that family's gain range, presets and band frequencies. It also turns a list of band gains into
 * device frames. Kind drives every other choice, so Spec, Frequencies, Curve, Fits and Encode all
 * agree on the family for a given model. Gaia models always get ten frames in the Gaia envelope.
 * Other models get one legacy frame per gain, built by EarFunFrameCodec.Encode, and every frame
 * carries one master gain derived from the loudest band. Gains are raw steps on six-band models
 * and half-dB units on ten-band ones.
 */
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;

namespace EncoDeck.Protocol.Brands.EarFun;

/// <summary>Band equalizer for the EarFun sets: the Gaia sets take one frame per band,
/// the others a burst of band frames carrying a model-specific master gain.</summary>
public static class EarFunEqualizer
{
    public const int CurveId = 1;
    public const ushort GaiaVendor = 0x1D;
    public const ushort GaiaCommand = 0x0E01;
    public const ushort EfCommand = 0x2095;

    /// <summary>
    /// Twenty-one dB levels indexed by step plus 10, so steps -10..10 map to -6.0..6.0 dB with
    /// uneven spacing.
    /// </summary>
    private static readonly double[] Levels =
    [
        -6.0, -5.0, -4.0, -3.5, -3.0, -2.5, -2.0, -1.5, -1.0, -0.5, 0.0,
        0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 5.0, 6.0,
    ];

    private static readonly double[] Freq10 = [31.5, 63.0, 125.0, 250.0, 500.0, 1000.0, 2000.0, 4000.0, 8000.0, 16000.0];
    private static readonly double[] FreqTw205 = [32.0, 63.0, 125.0, 250.0, 500.0, 1000.0, 2000.0, 4000.0, 8000.0, 16000.0];
    /// <summary>
    /// Ten entries although six-band models expose only the first six; Encode still sends all ten,
    /// with the last four taking fixed values from Q6Fixed.
    /// </summary>
    private static readonly double[] Q6Freq = [63.0, 180.0, 500.0, 1000.0, 8000.0, 15000.0, 33.0, 200.0, 2000.0, 15000.0];
    /// <summary>
    /// Q factors sent as fixed point by multiplying by 4096, so 0.7 becomes 2867.
    /// </summary>
    private static readonly double[] Q6Q = [0.7, 0.6, 0.6, 0.6, 0.6, 0.6, 0.5, 0.6, 0.9, 0.6];
    private static readonly int[] Q6Fixed = [270, -270, 90, 210];

    /// <summary>OW100 master index_array: 11× -0.5, then 10 steps to -6.5 dB.</summary>
    private static readonly double[] Ow100Master = [..Enumerable.Repeat(-0.5, 11), -1.0, -1.5, -2.0, -2.5, -3.0, -3.5, -4.0, -4.5, -5.5, -6.5];

    /// <summary>TW230 master index_array: 17× -11, then -11.5/-12/-13/-14 dB.</summary>
    private static readonly double[] Tw230Master = [..Enumerable.Repeat(-11.0, 17), -11.5, -12.0, -13.0, -14.0];

    /// <summary>
    /// Entries sharing a name, such as the three BassBoost rows, differ only by Mask, which is
    /// passed unchanged into BandCurvePreset; band values are steps that Spec converts with HalfDb.
    /// </summary>
    private static readonly (string Name, int Mask, int[] Band)[] Presets10 =
    [
        ("Flat", 0, new int[10]),
        ("Rock", 0, new[] { 4, 5, 2, 0, 0, 1, 2, 3, 3, 2 }),
        ("Pop", 0, new[] { 3, 4, 0, 0, 0, 0, 2, 3, 3, 3 }),
        ("Country", 0, new[] { 0, 1, 0, 0, 1, 0, 0, 2, 1, 2 }),
        ("RnB", 0, new[] { 2, 3, 1, 0, 0, 0, 1, 2, 0, 1 }),
        ("Classical", 0, new[] { -3, -2, -1, 1, 1, 0, 1, 1, 2, 3 }),
        ("Jazz", 0, new[] { 0, 0, 0, 1, 1, 0, 1, 2, 1, 2 }),
        ("Electronic", 0, new[] { 1, 2, 0, 0, 2, 0, 2, 4, 6, 4 }),
        ("Dance", 0, new[] { 0, 4, 0, 0, 2, 0, 2, 4, 1, 0 }),
        ("HipHop", 0, new[] { 2, 4, 0, 0, 3, 2, 1, 7, 0, 0 }),
        ("Metal", 0, new[] { 0, 2, 0, 2, 3, 0, 2, 4, 6, 7 }),
        ("Blues", 0, new[] { 0, 0, 0, 1, 2, 0, 1, 3, 1, 2 }),
        ("Soul", 0, new[] { 3, 3, 1, 0, 0, 0, 1, 2, 2, 2 }),
        ("Hits", 0, new[] { 2, 4, 1, -1, 0, 3, 1, 3, 0, 0 }),
        ("Latin", 0, new[] { 3, 3, 0, 0, 0, 3, 0, 2, 0, 2 }),
        ("Natural", 0, new[] { -5, -4, -2, 0, -1, -1, 0, -1, 0, 0 }),
        ("VocalBoost", 0, new[] { 0, 0, 0, 1, 4, 5, 4, 2, 0, 0 }),
        ("VocalReduce", 0, new[] { 0, 0, 0, -1, -4, -5, -4, -2, 0, 0 }),
        ("BassBoost", 1, new[] { 2, 3, 0, 0, 0, 0, 0, 0, 0, 0 }),
        ("BassBoost", 2, new[] { 3, 6, 0, 0, 0, 0, 0, 0, 0, 0 }),
        ("BassBoost", 3, new[] { 4, 9, 0, 0, 0, 0, 0, 0, 0, 0 }),
        ("BassReduce", 1, new[] { -4, -3, -2, 0, 0, 0, 0, 0, 0, 0 }),
        ("BassReduce", 2, new[] { -8, -6, -3, 0, 0, 0, 0, 0, 0, 0 }),
        ("TrebleBoost", 1, new[] { 0, 0, 0, 0, 0, 0, 0, 2, 3, 3 }),
        ("TrebleBoost", 2, new[] { 0, 0, 0, 0, 0, 0, 0, 3, 6, 6 }),
        ("TrebleReduce", 1, new[] { 0, 0, 0, 0, 0, 0, 0, -2, -3, -3 }),
        ("TrebleReduce", 2, new[] { 0, 0, 0, 0, 0, 0, 0, -3, -6, -6 }),
    ];

    private static readonly (string Name, int[] Band)[] Presets6 =
    [
        ("Flat", new int[6]),
        ("BassBoost", new[] { 8, 0, 0, 0, 0, 0 }),
        ("TrebleBoost", new[] { 0, 0, 0, 0, 0, 6 }),
        ("BassReduce", new[] { -6, -3, 2, 0, 0, 0 }),
        ("TrebleReduce", new[] { 0, 0, 0, -2, -6, -6 }),
    ];

    /// <summary>
    /// Arm order matters: the q6 ids are tested before the Gaia guard, so a Gaia TW201 still yields
    /// "q6", while any other Gaia model yields "q10" before the id-specific arms are reached.
    /// </summary>
    public static string Kind(EarFunModel model) =>
        model.Id switch
        {
            "TWA01" or "TW201" or "ATVEL_TW201" or "TW101S" => "q6",
            _ when model.Gaia => "q10",
            "TW205" => "tw205",
            "TW230" => "tw230",
            "OW100" or "OW100_NEW" => "ow100",
            "CW100" => "cw100",
            "CW200" => "cw200",
            "HP201" => "hp201",
            "HP220" or "HP300" => "hp220",
            _ => "fixed",
        };

    private static bool SixBands(EarFunModel model) => Kind(model) == "q6";

    public static bool Combined(EarFunModel model) =>
        model.Id is "TW230" or "CW100" or "CW200";

    /// <summary>
    /// Six-band presets keep raw steps in -10..10; ten-band presets are converted to half-dB, so
    /// Rock's first step 4 becomes Levels[14] = 2.0 dB, sent as 4.
    /// </summary>
    public static BandEqualizerSpec Spec(EarFunModel model) => SixBands(model)
        ? new BandEqualizerSpec(-10, 10, 1)
        {
            WriteOnly = true,
            Presets = Presets6.Select(p => new BandCurvePreset("EarFunEq_" + p.Name, 0, p.Band)).ToList(),
        }
        : new BandEqualizerSpec(-12, 12, 2)
        {
            WriteOnly = true,
            Presets = Presets10.Select(p => new BandCurvePreset("EarFunEq_" + p.Name, p.Mask, p.Band.Select(HalfDb).ToList())).ToList(),
        };

    /// <summary>
    /// The level must lie in -10..10 or the index leaves Levels; step 5 gives Levels[15] = 2.5 dB,
    /// returned as 5.
    /// </summary>
    private static int HalfDb(int level) => (int)(Levels[level + 10] * 2.0);

    /// <summary>
    /// Frequencies are truncated to whole hertz, so 31.5 becomes 31.
    /// </summary>
    public static IReadOnlyList<int> Frequencies(EarFunModel model) => SixBands(model)
        ? Q6Freq.Take(6).Select(f => (int)f).ToList()
        : (Kind(model) == "tw205" ? FreqTw205 : Freq10).Select(f => (int)f).ToList();

    public static CustomEqualizer Flat(EarFunModel model) => Curve(model, new int[Frequencies(model).Count]);

    /// <summary>
    /// Gains needs at least one entry per frequency; extra entries are ignored.
    /// </summary>
    public static CustomEqualizer Curve(EarFunModel model, IReadOnlyList<int> gains)
    {
        var spec = Spec(model);
        return new CustomEqualizer(CurveId, "", spec.MinGain, spec.MaxGain, true,
            Frequencies(model).Select((f, i) => new EqualizerBand(f, gains[i])).ToList());
    }

    /// <summary>
    /// Frequencies must match the model's list exactly and in order, and every gain must lie inside
    /// the spec range.
    /// </summary>
    public static bool Fits(EarFunModel model, CustomEqualizer curve)
    {
        var spec = Spec(model);
        return curve.Bands.Select(b => b.FrequencyHz).SequenceEqual(Frequencies(model))
            && curve.Bands.All(b => b.Gain >= spec.MinGain && b.Gain <= spec.MaxGain);
    }

    /// <summary>One frame per band (Gaia), or one frame per band carrying band count, band number,
    /// master gain, frequency, gain and Q; the master gain depends on the model.</summary>
    public static IReadOnlyList<byte[]> Encode(EarFunModel model, IReadOnlyList<int> gains)
    {
        var kind = Kind(model);
        // Q of 0.7 as fixed point: 0.7 × 4096 = 2867.2, truncated to 2867.
        var q07 = (int)(0.7 * 4096);
        if (model.Gaia)
        {
            var six = kind == "q6";
            var freqs = six ? Q6Freq : Freq10;
            return Enumerable.Range(0, 10).Select(i =>
            {
                // On six-band models, bands 6..9 ignore the caller's gains and send Q6Fixed; gains
                // are scaled by 60 there and by 30 on ten-band models, so gains needs ten entries
                // outside q6.
                var value = six ? (i < 6 ? gains[i] * 60 : Q6Fixed[i - 6]) : gains[i] * 30;
                var q = six ? (int)(Q6Q[i] * 4096) : q07;
                // Band frame tag 0xA1 + i, then frequency × 3, value and Q, each as a big-endian
                // 16-bit value.
                return Gaia([(byte)(0xA1 + i), 0xFE, 0x98, .. U16((int)(freqs[i] * 3)), .. U16(value), .. U16(q)]);
            }).ToList();
        }

        // Gains are half-dB units, so max is in dB; Levels is searched for the first entry at or
        // above it, which stays inside 0..20 while max lies within -6..6.
        var max = gains.Max() / 2.0;
        var index = Array.FindIndex(Levels, v => v >= max);
        // Example for max 2.5: hp201 gives 60 × -4.5 = -270, while hp220 truncates -10.5 to -10
        // before scaling, giving -600. For max 3.5 the index is 17, so ow100 gives 60 × -4.0 =
        // -240 and tw230 gives 60 × -11.5 = -690.
        var master = kind switch
        {
            "hp201" => (int)(60 * (-2 - Math.Max(max, 0))),
            "hp220" => ((int)(-8 - Math.Max(max, 0))) * 60,
            "cw100" => (int)(60 * (-5 - Math.Max(max, 0))),
            "cw200" => (int)(60 * (max > 0 ? -max : 0)),
            "ow100" => (int)(60 * Ow100Master[index]),
            "tw230" => (int)(60 * Tw230Master[index]),
            _ => 65176,
        };
        var ef = kind == "tw205" ? FreqTw205 : Freq10;
        // One frame per gain, so at most ten gains fit the ten-entry frequency tables; band
        // numbers are 1-based, and a negative master is sent as its low 16 bits in two's
        // complement.
        return Enumerable.Range(0, gains.Count).Select(i =>
            EarFunFrameCodec.Encode(false, EfCommand,
            [
                (byte)gains.Count, (byte)(i + 1), (byte)(master >> 8), (byte)master,
                (byte)((int)(ef[i] * 3) >> 8), (byte)(int)(ef[i] * 3), (byte)((gains[i] * 30) >> 8), (byte)(gains[i] * 30),
                (byte)(q07 >> 8), (byte)q07,
            ])).ToList();
    }

    /// <summary>Shared Gaia envelope: FF 04 00 LL 00 1D 0E 01, payload.</summary>
    private static byte[] Gaia(byte[] payload) =>
        [0xFF, 0x04, 0x00, (byte)payload.Length, 0x00, (byte)EarFunEqualizer.GaiaVendor, (byte)(EarFunEqualizer.GaiaCommand >> 8), (byte)(EarFunEqualizer.GaiaCommand & 0xFF), .. payload];

    /// <summary>
    /// Keeps only the low 16 bits, big-endian; -60 becomes FF C4.
    /// </summary>
    private static byte[] U16(int value)
    {
        return [(byte)(value >> 8), (byte)value];
    }
}
