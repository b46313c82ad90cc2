/*
 * The path the program takes when a device appears: the built-in profiles of every brand, matched
 * by the device's name, and the profile's own controller.
 */
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;

namespace EncoDeck.Tests.Registry;

public class BuiltInRegistryTests
{
    private static readonly IReadOnlyList<IDeviceProfile> Profiles = BuiltInProfiles.Create();

    public static TheoryData<string> Brands()
    {
        var data = new TheoryData<string>();
        foreach (var brand in Profiles.OfType<IControllableProfile>().Select(p => p.Brand).Distinct())
            data.Add(brand);
        return data;
    }

    [Theory]
    [MemberData(nameof(Brands))]
    public async Task A_device_named_like_a_brand_model_gets_that_brand_and_its_controller(string brand)
    {
        var ofBrand = Profiles.OfType<IControllableProfile>().Where(p => p.Brand == brand).ToList();
        var model = ofBrand.FirstOrDefault(p => !p.IsGeneric) ?? ofBrand[0];
        var identity = ControllerHarness.Identity(model.DisplayName) with { Transport = model.Form == DeviceForm.Dongle ? DeviceTransport.Usb : DeviceTransport.Bluetooth };

        var matched = Assert.IsAssignableFrom<IControllableProfile>(new DeviceProfileRegistry(Profiles).Match(identity));

        Assert.Equal(brand, matched.Brand);
        await using var channel = new InMemoryDuplexChannel();
        var context = new ControllerContext(identity, new DeviceStateStore(), () => false, NullLoggerFactory.Instance, TimeProvider.System);
        await using var controller = matched.CreateController(channel, context);
        // Each brand's controller lives in its brand's folder (namespace Brands.<Brand>, or Oppo).
        Assert.Equal(brand, controller.GetType().Namespace!.Split('.')[^1], ignoreCase: true);
    }
}
