/*
 * Returns a widened copy of a profile once a session has run. The widening is chosen by the
 * profile's concrete type, and any other type is returned unchanged.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Protocol.Brands.Moondrop;
using EncoDeck.Protocol.Brands.Sennheiser;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Protocol.Brands.Xiaomi;

namespace EncoDeck.Protocol.Brands;

/// <summary>
/// Widens a profile after a session to show what the device family supports, with
/// substituted presets where the real per-product data lives on the device.
/// </summary>
public static class DemoDiscovery
{
    /// <summary>
    /// These are the four Experimental presets with an empty third field. This single array is
    /// passed as-is on every call for a Sony-branded profile.
    /// </summary>
    private static readonly EqualizerPreset[] SonyPresets =
    [
        new("sony-0", "Off", "", CapabilitySupport.Experimental),
        new("sony-16", "Bright", "", CapabilitySupport.Experimental),
        new("sony-17", "Excited", "", CapabilitySupport.Experimental),
        new("sony-18", "Mellow", "", CapabilitySupport.Experimental)
    ];

    /// <summary>
    /// A Sennheiser profile gains live state only when IsTw4 is set. A Sony/AKG profile gets wear
    /// detection only for the Earbuds form, and it gets no presets unless Brand is "sony". A Xiaomi
    /// profile starts from ForDevice(deviceName) and applies WithConfig for each id in order, for
    /// example ForDevice(name).WithConfig(4).WithConfig(7) and so on.
    /// </summary>
    public static IDeviceProfile AfterSession(IDeviceProfile profile, string deviceName) => profile switch
    {
        SennheiserProfile sennheiser => sennheiser.IsTw4
            ? sennheiser.WithLive(new SennheiserLive(true, true, true, false, true, true, true, null, false, false))
            : sennheiser,
        SonyAkgProfile sony => sony.WithNoiseSupport(true)
            .WithWearDetection(sony.Form == DeviceForm.Earbuds)
            .WithEqualizers(sony.Brand == "sony" ? SonyPresets : []),
        XiaomiDeviceProfile xiaomi => new ushort[] { 4, 7, 11, 29, 47, 161, 2, 3, 12, 61450 }
            .Aggregate(xiaomi.ForDevice(deviceName), (p, id) => p.WithConfig(id)),
        HuaweiDeviceProfile huawei => huawei.WithSpatial(),
        MoondropProfile moondrop => moondrop.WithFeatures(moondrop.CatalogFeatures()),
        _ => profile
    };
}
