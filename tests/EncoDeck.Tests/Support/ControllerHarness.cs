/*
 * Builds a brand controller the way the program does: the store holds the device, the profile
 * creates the controller over the in-memory channel, and InitializeAsync runs it up.
 */
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using Microsoft.Extensions.Logging.Abstractions;

namespace EncoDeck.Tests.Support;

public sealed class ControllerHarness : IAsyncDisposable
{
    public required InMemoryDuplexChannel Channel { get; init; }
    public required DeviceStateStore Store { get; init; }
    public required IDeviceController Controller { get; init; }
    public bool Initialized { get; init; }

    public DeviceState State => Store.Current;
    public IAdvancedDeviceCommands Advanced => (IAdvancedDeviceCommands)Controller;

    public static DeviceIdentity Identity(string name, ulong address = 0x0011223344556677) =>
        new($"BTHENUM#{address:X12}", name, new BluetoothAddress(address));

    /// <summary>Matches <paramref name="name"/> against <paramref name="profiles"/> as the program does, then creates and initializes its controller.</summary>
    public static Task<ControllerHarness> CreateAsync(
        IEnumerable<IDeviceProfile> profiles,
        string name,
        InMemoryDuplexChannel channel,
        bool allowExperimental = false,
        bool expectInitialized = true)
    {
        var identity = Identity(name);
        var profile = (IControllableProfile)new DeviceProfileRegistry(profiles).Match(identity)!;
        return CreateAsync(profile, channel, identity, allowExperimental, expectInitialized);
    }

    /// <summary>
    /// Creates and initializes the controller; the channel's Device answers the start-up exchange.
    /// </summary>
    public static async Task<ControllerHarness> CreateAsync(
        IControllableProfile profile,
        InMemoryDuplexChannel channel,
        DeviceIdentity identity,
        bool allowExperimental = false,
        bool expectInitialized = true)
    {
        var store = new DeviceStateStore();
        store.Reset(DeviceState.Empty with
        {
            Device = identity,
            Profile = profile,
            Connection = DeviceConnectionState.ControlConnecting,
        });
        var context = new ControllerContext(identity, store, () => allowExperimental,
            NullLoggerFactory.Instance, TimeProvider.System);
        var controller = profile.CreateController(channel, context);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var ok = await controller.InitializeAsync(cts.Token);
        if (expectInitialized) Assert.True(ok, "InitializeAsync failed");
        return new ControllerHarness { Channel = channel, Store = store, Controller = controller, Initialized = ok };
    }

    /// <summary>Waits until the device state satisfies <paramref name="condition"/>, or fails after a few seconds.</summary>
    public Task WaitUntilAsync(Func<DeviceState, bool> condition) => InMemoryDuplexChannel.WaitUntilAsync(() => condition(State));

    public ValueTask DisposeAsync() => Controller is IAsyncDisposable d ? d.DisposeAsync() : ValueTask.CompletedTask;
}
