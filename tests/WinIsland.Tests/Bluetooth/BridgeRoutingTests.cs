/*
 * The bridge routing DeviceManager puts in front of the supervisor: BridgedLinkState decides
 * whether the device's link is carried by the bridge or by Windows, and BridgeRoutingConnector
 * sends each open to the bridge (RFCOMM services only, as RfcommChannelConnector.IsRfcommService
 * tells them apart) or to the Windows connector (every service).
 */
using EncoDeck.Bluetooth.Control;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Akg;
using EncoDeck.Protocol.Brands.Edifier;
using EncoDeck.Protocol.Brands.Sony;
using EncoDeck.Protocol.Brands.Xiaomi;
using EncoDeck.Protocol.Transport;

namespace WinIsland.Tests.Bluetooth;

public sealed class BridgeRoutingTests
{
    private static readonly DeviceIdentity Headset = new("BTHENUM#A0B1C2D3E4F5", "WH-1000XM5", new BluetoothAddress(0xA0B1C2D3E4F5));

    // Two RFCOMM services among the GATT ones (Sony BLE, Edifier, AKG BES, Xiaomi MMA).
    private static readonly Guid[] Services =
    [
        SonyAkgProfiles.BleServiceUuid, SonyAkgProfiles.PrimaryServiceUuid, EdifierConstants.GattReadId,
        AkgBleUuids.BesService, EdifierConstants.SppServiceId, XiaomiProtocol.MmaGattServiceUuid,
    ];

    private sealed class RecordingConnector : IChannelConnector
    {
        public List<IReadOnlyList<Guid>> Calls { get; } = [];

        public Task<ChannelOpenResult> OpenAsync(string deviceId, IReadOnlyList<Guid> serviceUuids, CancellationToken cancellationToken)
        {
            Assert.Equal(Headset.DeviceId, deviceId);
            Calls.Add(serviceUuids);
            return Task.FromResult(ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, "test"));
        }
    }

    private static DeviceStateStore Store(string deviceId, bool streaming, bool canCarryControl)
    {
        var store = new DeviceStateStore();
        store.Reset(DeviceState.Empty with
        {
            Device = Headset with { DeviceId = deviceId },
            Bridge = new BridgeAudioLink(streaming, "SBC", 328, 44100, "A2DP", CanCarryControl: canCarryControl),
        });
        return store;
    }

    [Theory]
    [InlineData(false, true, true, true, true)]    // bridge streams with control, Windows has no link
    [InlineData(true, true, true, true, false)]    // Windows has the link: Windows wins
    [InlineData(false, true, false, true, false)]  // bridge streams but cannot carry control
    [InlineData(false, false, true, true, false)]  // bridge not streaming
    [InlineData(false, true, true, false, false)]  // bridge carries another device
    public async Task Open_goes_to_the_bridge_with_rfcomm_services_only_when_the_bridge_carries_the_link(
        bool windowsConnected, bool streaming, bool canCarryControl, bool sameDevice, bool viaBridge)
    {
        var store = Store(sameDevice ? Headset.DeviceId : "BTHENUM#OTHER", streaming, canCarryControl);
        using var link = new BridgedLinkState(new TestLink(windowsConnected), store, Headset.DeviceId);
        RecordingConnector windows = new(), bridge = new();

        await new BridgeRoutingConnector(windows, bridge, link).OpenAsync(Headset.DeviceId, Services, CancellationToken.None);

        Assert.Equal(viaBridge, link.IsViaBridge);
        Assert.Equal(windowsConnected || viaBridge, link.IsConnected);
        if (viaBridge)
        {
            Assert.Empty(windows.Calls);
            Assert.Equal([SonyAkgProfiles.PrimaryServiceUuid, EdifierConstants.SppServiceId], Assert.Single(bridge.Calls));
        }
        else
        {
            Assert.Empty(bridge.Calls);
            Assert.Equal(Services, Assert.Single(windows.Calls));
        }
    }

    [Fact]
    public async Task Each_open_routes_anew_and_connection_changes_are_raised_only_when_the_combined_link_flips()
    {
        var windowsLink = new TestLink(false);
        var store = Store(Headset.DeviceId, streaming: false, canCarryControl: true);
        using var link = new BridgedLinkState(windowsLink, store, Headset.DeviceId);
        RecordingConnector windows = new(), bridge = new();
        var connector = new BridgeRoutingConnector(windows, bridge, link);
        List<bool> raised = [];
        link.ConnectionChanged += (_, connected) => raised.Add(connected);
        Task Open() => connector.OpenAsync(Headset.DeviceId, Services, CancellationToken.None);

        store.TryUpdate(Headset.DeviceId, s => s with { Bridge = s.Bridge! with { IsStreaming = true } });
        await Open();
        windowsLink.Set(true);                                     // still connected: nothing raised
        await Open();
        store.TryUpdate(Headset.DeviceId, s => s with { Bridge = s.Bridge! with { IsStreaming = false } });
        windowsLink.Set(false);

        Assert.Equal([true, false], raised);
        Assert.Single(bridge.Calls);
        Assert.Single(windows.Calls);
    }
}
