/*
 * The supervisor built as DeviceManager builds it, over a test connector and link: it opens the
 * control channel and brings the controller up, reopens a channel the device closed, tears down
 * when the link drops, and retries an open that failed.
 */
using EncoDeck.Bluetooth.Control;
using EncoDeck.Core.Connection;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Brands.Honor;
using EncoDeck.Protocol.Brands.Huawei;
using EncoDeck.Protocol.Transport;
using EncoDeck.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;

namespace WinIsland.Tests.Bluetooth;

/// <summary>
/// Every test builds its supervisor through Create and disposes it with await using, so background
/// opens stop when the test ends.
/// </summary>
public sealed class ControlChannelSupervisorTests
{
    private static readonly DeviceIdentity Identity = new("BTHENUM#001122334455", "HONOR Earbuds 3 Pro", new BluetoothAddress(0x001122334455));
    /// <summary>
    /// The short millisecond delays keep reconnects and retries well inside the waits these tests
    /// use.
    /// </summary>
    private static readonly ReconnectPolicy Fast = new(TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(5));

    /// <summary>
    /// The store starts at AudioConnected with the matched HONOR profile. Every later connection
    /// state is appended to the list so the tests can assert the whole path, not only the final
    /// state.
    /// </summary>
    private static (ControlChannelSupervisor Supervisor, DeviceStateStore Store, List<DeviceConnectionState> States) Create(
        TestLink link, TestConnector connector)
    {
        var store = new DeviceStateStore();
        var profile = (IControllableProfile)new DeviceProfileRegistry(HonorProfiles.CreateBuiltIn()).Match(Identity)!;
        store.Reset(DeviceState.Empty with { Device = Identity, Profile = profile, Connection = DeviceConnectionState.AudioConnected });
        var states = new List<DeviceConnectionState>();
        // The handler runs wherever the supervisor updates the store, so writes and the read in
        // Transitions share this lock.
        store.StateChanged += (_, e) => { lock (states) states.Add(e.Current.Connection); };
        var supervisor = new ControlChannelSupervisor(Identity, profile, link, connector, store, Fast, () => false,
            NullLoggerFactory.Instance);
        return (supervisor, store, states);
    }

    /// <summary>The connection states in order, each repeat of the previous one dropped.</summary>
    private static DeviceConnectionState[] Transitions(List<DeviceConnectionState> states)
    {
        // Consecutive duplicates collapse: for example, [A, A, B, B, A] becomes [A, B, A].
        lock (states) return [.. states.Where((s, i) => i == 0 || states[i - 1] != s)];
    }

    [Fact]
    public async Task Opens_the_channel_and_serves_commands_through_the_ready_controller()
    {
        var connector = new TestConnector();
        var (supervisor, store, _) = Create(new TestLink(true), connector);
        var connected = 0;
        // Interlocked is used because the event is raised off the test thread. The test expects
        // exactly one raise for one successful open.
        supervisor.LinkConnected += (_, _) => Interlocked.Increment(ref connected);
        await using var _ = supervisor;

        supervisor.Start();
        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.ControlReady);

        Assert.Equal(1, connected);
        Assert.Equal(80, store.Current.Battery.Left?.Value.Level);
        // The startup traffic is cleared so that the first frame decoded below is the
        // noise-control command.
        connector.Opened[0].ClearWritten();
        var result = await supervisor.Controller!.SetNoiseControlAsync(
            new NoiseControlState(NoiseControlMode.NoiseCancellation, "dynamic"), CancellationToken.None);
        Assert.True(result.IsSuccess, result.Detail);
        // The written bytes are decoded with the same MBB codec, and the command id of the first
        // frame is checked.
        Assert.Equal(0x2B04, new MbbFrameCodec().Feed(connector.Opened[0].AllWritten).First().Command);
    }

    [Fact]
    public async Task Reopens_when_the_device_closes_the_channel()
    {
        var connector = new TestConnector();
        var (supervisor, store, states) = Create(new TestLink(true), connector);
        await using var _ = supervisor;
        supervisor.Start();
        await InMemoryDuplexChannel.WaitUntilAsync(() => supervisor.Controller is not null);
        var first = supervisor.Controller;

        // Closing the first opened channel plays the device hanging up. The supervisor must open a
        // second channel and pass through Reconnecting on the way back to ControlReady.
        connector.Opened[0].Close();

        // The wait checks for a controller instance different from the first, not just a non-null
        // one.
        await InMemoryDuplexChannel.WaitUntilAsync(() => supervisor.Controller is { } c && c != first);
        Assert.Equal(2, connector.Opened.Count);
        Assert.Equal(DeviceConnectionState.ControlReady, store.Current.Connection);
        Assert.Contains(DeviceConnectionState.Reconnecting, Transitions(states));
    }

    [Fact]
    public async Task Tears_down_when_the_link_drops_and_opens_again_when_it_returns()
    {
        var link = new TestLink(true);
        var connector = new TestConnector();
        var (supervisor, store, _) = Create(link, connector);
        await using var _ = supervisor;
        supervisor.Start();
        await InMemoryDuplexChannel.WaitUntilAsync(() => supervisor.Controller is not null);

        // On a link drop the controller is cleared and the state becomes PairedNotConnected
        // without any new open attempt, so Calls stays at 1.
        link.Set(false);
        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.PairedNotConnected);
        Assert.Null(supervisor.Controller);
        Assert.Equal(1, connector.Calls);

        // When the link returns, exactly one more open brings control back.
        link.Set(true);
        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.ControlReady);
        Assert.Equal(2, connector.Calls);
    }

    [Fact]
    public async Task A_failed_open_shows_ControlUnavailable_and_is_retried()
    {
        var connector = new TestConnector();
        // Only the first open takes the queued failure; the second succeeds.
        connector.Failures.Enqueue(ChannelOpenResult.Failed(ChannelOpenStatus.Unavailable, "RFCOMM service not found"));
        var (supervisor, store, states) = Create(new TestLink(true), connector);
        await using var _ = supervisor;
        supervisor.Start();

        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.ControlReady);

        // The failure message remains in LastError even after the retry reaches ControlReady.
        Assert.Equal(2, connector.Calls);
        Assert.Equal("RFCOMM service not found", store.Current.LastError?.Message);
        // This is the exact state path once repeats are collapsed: one failed connect, then one
        // successful connect.
        Assert.Equal(
            [DeviceConnectionState.ControlConnecting, DeviceConnectionState.ControlUnavailable,
             DeviceConnectionState.ControlConnecting, DeviceConnectionState.ControlReady],
            Transitions(states));
    }

    [Fact]
    public async Task A_page_opens_once_while_the_link_is_down_and_keeps_that_session()
    {
        var link = new TestLink(false);
        var connector = new TestConnector();
        var (supervisor, store, _) = Create(link, connector);
        await using var _ = supervisor;
        supervisor.Start();

        // A page opens the channel even though the link reports down.
        supervisor.RequestPage();
        await InMemoryDuplexChannel.WaitUntilAsync(() => store.Current.Connection == DeviceConnectionState.ControlReady);
        // The delay gives any extra open time to happen before the call count is checked.
        await Task.Delay(100);

        Assert.NotNull(supervisor.Controller);
        Assert.Equal(1, connector.Calls);
        link.Set(true);
        // Volatile.Read is used because the link's counter is written from the supervisor's
        // thread. The wait ensures the supervisor has seen the link up before it is dropped again.
        await InMemoryDuplexChannel.WaitUntilAsync(() => Volatile.Read(ref link.ReadsWhileConnected) > 0);
        // Once the link has been up and then goes down, the paged session ends and the controller
        // is cleared.
        link.Set(false);
        await InMemoryDuplexChannel.WaitUntilAsync(() => supervisor.Controller is null);
    }
}
