/*
 * Gathers every brand's built-in device profiles into one read-only list. Create starts from an
 * empty list and appends each brand's set in a fixed order, Oppo first and USB headsets last.
 * Anything that walks the result meets the brands in that order.
 */
using System.Collections.ObjectModel;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Bose;
using EncoDeck.Protocol.Brands.EarFun;
using EncoDeck.Protocol.Brands.Edifier;
using EncoDeck.Protocol.Brands.Google;
using EncoDeck.Protocol.Brands.Honor;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Protocol.Brands.Moondrop;
using EncoDeck.Protocol.Brands.Nothing;
using EncoDeck.Protocol.Brands.Samsung;
using EncoDeck.Protocol.Brands.Sennheiser;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Protocol.Brands.Usb;
using EncoDeck.Protocol.Brands.Vivo;
using EncoDeck.Protocol.Brands.Xiaomi;
using EncoDeck.Protocol.Oppo.Models;

namespace EncoDeck.Protocol.Brands;

/// <summary>The profiles EncoDeck recognises beyond the readable-state fallback.</summary>
public static class BuiltInProfiles
{
    /// <summary>
    /// Nothing is cached. Each call builds a new list and calls every brand factory again.
    /// </summary>
    public static IReadOnlyList<IDeviceProfile> Create()
    {
        var profiles = new List<IDeviceProfile>();
        profiles.AddRange(OppoDeviceProfile.CreateBuiltIn());
        profiles.AddRange(EdifierProfiles.CreateBuiltIn());
        profiles.AddRange(XiaomiProfiles.CreateBuiltIn());
        profiles.AddRange(VivoProfiles.CreateBuiltIn());
        profiles.AddRange(HuaweiProfiles.CreateBuiltIn());
        profiles.AddRange(HonorProfiles.CreateBuiltIn());
        profiles.AddRange(EarFunProfiles.CreateBuiltIn());
        profiles.AddRange(MoondropProfiles.CreateBuiltIn());
        profiles.AddRange(SonyAkgProfiles.CreateBuiltIn());
        // Sennheiser and the USB headsets supply their sets through Create rather than
        // CreateBuiltIn, but they are appended the same way.
        profiles.AddRange(SennheiserProfiles.Create());
        profiles.AddRange(SamsungProfiles.CreateBuiltIn());
        profiles.AddRange(GoogleProfiles.CreateBuiltIn());
        profiles.AddRange(BoseProfiles.CreateBuiltIn());
        profiles.AddRange(NothingProfiles.CreateBuiltIn());
        profiles.AddRange(UsbHeadsetProfiles.Create());
        // The wrapper keeps callers from adding or removing entries. The backing list is
        // referenced nowhere else, so its contents cannot change after this returns.
        return new ReadOnlyCollection<IDeviceProfile>(profiles);
    }
}
