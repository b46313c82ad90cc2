/*
 * The catalogue's model entries, as OppoCatalog reads them. CatalogLoader holds the official
 * client configuration's entries and CatalogSupplementLoader the supplement's. Only models whose
 * product id and Bluetooth names the code itself states are listed: the Enco X4 (06EC10), with
 * the noise tree, presets, switches and gestures that OppoModels.EncoX4 describes, written as the
 * catalogue's nodes, flags and masks. The supplement lists no model of its own.
 */
namespace EncoDeck.Protocol.Oppo.Models;

internal static class CatalogLoader
{
    public static IReadOnlyList<CatalogModel> Load() =>
    [
        new("06EC10", "OPPO", "T2", ["OPPO Enco X4", "OPPO Enco Bohr"], OppoServiceUuids.Secondary.ToString().ToUpperInvariant())
        {
            Noise =
            [
                new(1, 0, []),
                new(5, 1, [new(7, 7, []), new(4, 4, []), new(8, 5, []), new(3, 6, [])]),
                new(2, 2, []),
                new(6, 8, []),
                new(10, 11, [new(11, 12, []), new(12, 13, []), new(13, 14, [])]),
            ],
            Equalizer =
            [
                new(42, 0, 0, 0, -1),
                new(46, 1, 1, 0, -1),
                new(28, 2, 2, 0, -1),
                new(29, 3, 3, 0, -1),
                new(43, 7, 4, 0, -1),
            ],
            // Support masks set bit n for function n; the hold row takes its functions from
            // longPressType instead.
            Controls =
            [
                new(1, Mask(0, 1), 0, 0, 0),
                new(2, Mask(0, 1, 5, 6, 3, 17), 0, 0, 0),
                new(3, Mask(0, 5, 6, 3, 17), 0, 0, 0),
                new(5, Mask(0, 7, 10), 0, 0, 0),
                new(19, 0, 0, 0, 2),
            ],
            CallControls =
            [
                new(32, Mask(0, 29), 1, Mask(29), 0),
                new(33, Mask(0, 28), 1, Mask(28), 0),
            ],
            GameSoundTypes = [3, 0],
            Flags = new Dictionary<string, int>
            {
                ["customEqualizer"] = 1,
                ["wearDetection"] = 1,
                ["multiDevicesConnect"] = 1,
                ["sleepDetection"] = 1,
                ["swiftPair"] = 1,
                ["voiceCommand"] = 1,
                ["headMotion"] = 1,
                ["bassEngineSupport"] = 1,
                ["highToneQuality"] = 1,
                ["findDevice"] = 1,
                ["fitDetection"] = 1,
                ["promptVolume"] = 1,
                ["spatialHiResMutex"] = 1,
                ["utcTimeZone"] = 1,
                ["longPressType"] = Mask(0, 8, 3, 17),
            },
            Lists = new Dictionary<string, int[]>
            {
                ["spatialTypes"] = [0, 1, 2],
                ["customEqFrequency"] = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000],
            },
        },
    ];

    private static int Mask(params int[] functions) => functions.Aggregate(0, (mask, f) => mask | 1 << f);
}

internal static class CatalogSupplementLoader
{
    public static IReadOnlyList<CatalogModel> Load() => [];
}
