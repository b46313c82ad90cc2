/*
 * DeviceManager built as BudsService builds it, driven through its bridge entry points so no
 * Windows watcher or link monitor is needed: the bridge offers HONOR earbuds, the user selects
 * them, the bridge reports it carries control, and the manager's supervisor opens the channel;
 * commands then reach the earbuds and their replies land in the store.
 */
using EncoDeck.Bluetooth;
using EncoDeck.Bluetooth.Discovery;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Honor;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;

namespace WinIsland.Tests.Bluetooth;

public sealed class DeviceManagerTests
{
    private static readonly DeviceIdentity Earbuds = new("BTHENUM#001122334455", "HONOR Earbuds 3 Pro", new BluetoothAddress(0x001122334455));

    /// <summary>
    /// An in-memory IUserDisconnectedDevices. Set adds or removes an id, and repeated calls leave
    /// the set unchanged.
    /// </summary>
    private sealed class DisconnectedSet : IUserDisconnectedDevices
    {
        public readonly HashSet<string> Ids = [];
        public bool Contains(string deviceId) => Ids.Contains(deviceId);
        public void Set(string deviceId, bool disconnected) { if (disconnected) Ids.Add(deviceId); else Ids.Remove(deviceId); }
    }

    /// <summary>
    /// The Windows connector is a separate TestConnector that these tests never assert on. Opens
    /// are counted on the bridge connector, and the bridge reports the earbuds as connected so they
    /// appear in KnownDevices.
    /// </summary>
    private static (DeviceManager Manager, DeviceStateStore Store, TestConnector Bridge) Create(DisconnectedSet? disconnected = null)
    {
        var registry = new DeviceProfileRegistry(HonorProfiles.CreateBuiltIn());
        var store = new DeviceStateStore();
        var manager = new DeviceManager(registry, store, new TestConnector(), () => null, () => false,
            NullLoggerFactory.Instance, disconnected: disconnected ?? new DisconnectedSet());
        var bridge = new TestConnector();
        manager.BridgeConnector = bridge;
        manager.SetBridgeDevices([new PairedDevice(Earbuds, IsConnected: true)]);
        return (manager, store, bridge);
    }

    [Fact]
    public async Task Selected_bridge_device_gets_a_supervisor_and_commands_reach_the_earbuds()
    {
        var (manager, store, bridge) = Create();
        await using var _ = manager;
        Assert.Equal(Earbuds, Assert.Single(manager.KnownDevices).Identity);

        await manager.SelectDeviceAsync(Earbuds.DeviceId);
        // A streaming bridge link that can carry control is what routes the control channel
        // through the bridge connector.
        store.TryUpdate(Earbuds.DeviceId, s => s with { Bridge = new BridgeAudioLink(true, "SBC", 328, 44100, "A2DP", CanCarryControl: true) });
        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.ControlReady);
        Assert.Equal(80, store.Current.Battery.Left?.Value.Level);

        // Startup writes are dropped so that the first decoded frame is the command under test.
        bridge.Opened[0].ClearWritten();
        var result = await manager.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.NoiseCancellation, "dynamic"));

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(0x2B04, new MbbFrameCodec().Feed(bridge.Opened[0].AllWritten).First().Command);
        // After a successful command, the store reflects the new mode.
        Assert.Equal(NoiseControlMode.NoiseCancellation, store.Current.NoiseControl?.Value.Mode);
    }

    [Fact]
    public async Task Commands_answer_not_connected_without_a_device()
    {
        var registry = new DeviceProfileRegistry(HonorProfiles.CreateBuiltIn());
        // The manager is built with no device selected or offered, and with the optional arguments
        // left at their defaults.
        await using var manager = new DeviceManager(registry, new DeviceStateStore(), new TestConnector(), () => null, () => false);

        Assert.Equal(CommandStatus.NotConnected, (await manager.SetNoiseControlAsync(new NoiseControlState(NoiseControlMode.Off, null))).Status);
        Assert.Equal(CommandStatus.NotConnected, (await manager.SetEqualizerPresetAsync("bass")).Status);
        Assert.Equal(CommandStatus.NotConnected, (await manager.SetToggleAsync(DeviceToggle.InEarDetection, true)).Status);
        Assert.Equal(CommandStatus.NotConnected, (await manager.ReconnectAsync()).Status);
    }

    [Fact]
    public async Task A_device_the_user_disconnected_stays_listed_but_gets_no_control_channel()
    {
        var disconnected = new DisconnectedSet();
        // The device is marked before Create, so the manager sees it as user-disconnected from the
        // start.
        disconnected.Set(Earbuds.DeviceId, true);
        var (manager, store, bridge) = Create(disconnected);
        await using var _ = manager;

        await manager.SelectDeviceAsync(Earbuds.DeviceId);
        store.TryUpdate(Earbuds.DeviceId, s => s with { Bridge = new BridgeAudioLink(true, "SBC", 328, 44100, "A2DP", CanCarryControl: true) });
        // The delay gives a supervisor time to open a channel if one were started; the assertions
        // below then require that none was.
        await Task.Delay(100);

        Assert.True(Assert.Single(manager.KnownDevices).IsDisconnectedByUser);
        Assert.Equal(DeviceConnectionState.DisconnectedByUser, store.Current.Connection);
        Assert.Equal(0, bridge.Calls);
        // A device disconnected by the user answers NotConnected to commands even though it stays
        // listed.
        Assert.Equal(CommandStatus.NotConnected, (await manager.RefreshAsync()).Status);
    }
}
