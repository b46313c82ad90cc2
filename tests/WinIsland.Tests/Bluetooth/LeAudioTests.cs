/*
 * The pure parts of the LE Audio switch: the Classic/LE endpoint decisions over a test endpoint
 * platform, the set-pairing gates, the advertised peer address and outcome rules of
 * LeAudioPairing, and the LE-only device list kept on disk.
 */
using EncoDeck.Bluetooth.LeAudio;

namespace WinIsland.Tests.Bluetooth;

public sealed class LeAudioTests
{
    /// <summary>
    /// Formatted with X12 as 665544AABBCC, this address sits at the end of the endpoints' parent
    /// ids, which is how they are tied to the headset.
    /// </summary>
    private const ulong Primary = 0x665544AABBCC;

    /// <summary>
    /// The guid serves as both the instance-id suffix and the name. The kind is derived from the
    /// parent id by KindOf, and the state is known unless a test overrides it.
    /// </summary>
    private static AudioEndpointInfo Endpoint(string guid, string parent, bool active = true, bool disabled = false) =>
        new($@"SWD\MMDEVAPI\{{0.0.0.00000000}}.{{{guid}}}", guid, AudioEndpointInfo.KindOf(parent, render: true), parent,
            IsStateKnown: true, IsActive: active, IsDisabled: disabled);

    /// <summary>
    /// An LE Audio render endpoint under a BTHLEDEVICE parent that ends in the primary address.
    /// </summary>
    private static AudioEndpointInfo Le(bool active = true) =>
        Endpoint("le", $@"BTHLEDEVICE\{{0000184E-0000-1000-8000-00805F9B34FB}}_Dev_VID&02_PID&01_{Primary:X12}", active);

    /// <summary>
    /// A classic render endpoint under a BTHENUM parent that carries the primary address.
    /// </summary>
    private static AudioEndpointInfo A2dp(bool disabled = false) =>
        Endpoint("a2dp", $@"BTHENUM\{{0000110B-0000-1000-8000-00805F9B34FB}}_VID&0002_PID&0000\7&1&0&{Primary:X12}_C00000000", disabled: disabled);

    /// <summary>Windows as far as the endpoint decisions need it: a list that SetEnabled edits.</summary>
    private sealed class TestPlatform(params AudioEndpointInfo[] endpoints) : IAudioEndpointPlatform
    {
        /// <summary>
        /// This is a private copy of the constructor's endpoints, so SetEnabledAsync can replace
        /// entries in it.
        /// </summary>
        public List<AudioEndpointInfo> Endpoints { get; } = [.. endpoints];
        /// <summary>
        /// Each platform call is recorded as "default", "enable" or "disable" plus the endpoint
        /// name, in call order, so tests can assert the exact sequence.
        /// </summary>
        public List<string> Calls { get; } = [];
        /// <summary>
        /// When set, disabling any endpoint also removes every LE Audio render endpoint, which
        /// plays the LE endpoint vanishing after the classic one is disabled.
        /// </summary>
        public bool DropLeOnDisable;

        /// <summary>
        /// Each call returns a fresh snapshot, so later edits do not change a list the caller
        /// already holds.
        /// </summary>
        public Task<IReadOnlyList<AudioEndpointInfo>> GetRenderEndpointsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<AudioEndpointInfo>>([.. Endpoints]);

        public Task<AudioEndpointOperationResult> SetDefaultAsync(AudioEndpointInfo endpoint, CancellationToken cancellationToken)
        {
            Calls.Add("default " + endpoint.Name);
            return Task.FromResult(new AudioEndpointOperationResult(true));
        }

        public Task<AudioEndpointOperationResult> SetEnabledAsync(AudioEndpointInfo endpoint, bool enabled, CancellationToken cancellationToken)
        {
            Calls.Add((enabled ? "enable " : "disable ") + endpoint.Name);
            // The endpoint must be in the list, since an index of -1 would throw on the next line.
            var i = Endpoints.FindIndex(e => e.InstanceId == endpoint.InstanceId);
            Endpoints[i] = Endpoints[i] with { IsDisabled = !enabled };
            if (!enabled && DropLeOnDisable) Endpoints.RemoveAll(e => e.Kind == AudioEndpointKind.LeAudioRender);
            return Task.FromResult(new AudioEndpointOperationResult(true));
        }
    }

    /// <summary>
    /// The LE endpoint is made the default before the classic A2DP endpoint is disabled, and the
    /// wired speakers are never touched.
    /// </summary>
    [Fact]
    public async Task Suppress_makes_le_the_default_then_disables_classic_a2dp()
    {
        var platform = new TestPlatform(Le(), A2dp(), Endpoint("speakers", @"HDAUDIO\FUNC_01&VEN_10EC"));

        var result = await LeAudioClassicAudioEndpoint.SuppressAsync(Primary, bothLeConnected: true, platform);

        Assert.Equal(LeAudioEndpointOutcome.Disabled, result.Outcome);
        Assert.Equal(["default le", "disable a2dp"], platform.Calls);
        // Links up with a Disabled result classifies as Paired.
        Assert.Equal(LeAudioPairingOutcome.Paired, LeAudioPairing.ClassifyOutcome(true, result));
        // Restore undoes the suppression by re-enabling the same A2DP endpoint.
        Assert.Equal(LeAudioEndpointOutcome.Enabled, (await LeAudioClassicAudioEndpoint.RestoreAsync(Primary, platform)).Outcome);
        Assert.False(platform.Endpoints.Single(e => e.Name == "a2dp").IsDisabled);
    }

    [Fact]
    public async Task Suppress_re_enables_classic_when_le_vanishes_after_the_disable()
    {
        var platform = new TestPlatform(Le(), A2dp()) { DropLeOnDisable = true };

        var result = await LeAudioClassicAudioEndpoint.SuppressAsync(Primary, bothLeConnected: true, platform);

        Assert.Equal(LeAudioEndpointOutcome.Failed, result.Outcome);
        // When the LE endpoint is gone after the disable, classic A2DP is enabled again and the
        // outcome is Failed.
        Assert.Equal(["default le", "disable a2dp", "enable a2dp"], platform.Calls);
    }

    [Fact]
    public async Task Restore_re_enables_a_known_disabled_classic_endpoint_beside_an_unreadable_le_endpoint()
    {
        // The LE endpoint's state is unreadable while the A2DP endpoint is known to be disabled.
        // Restore only enables A2DP and never sets a default.
        var platform = new TestPlatform(Le() with { IsStateKnown = false }, A2dp(disabled: true));

        var result = await LeAudioClassicAudioEndpoint.RestoreAsync(Primary, platform);

        Assert.Equal(LeAudioEndpointOutcome.Enabled, result.Outcome);
        Assert.Equal(["enable a2dp"], platform.Calls);
    }

    [Theory]
    [InlineData(false, LeAudioEndpointOutcome.BlockedLeLinks)]     // links down: nothing is touched
    [InlineData(true, LeAudioEndpointOutcome.Ambiguous)]           // two LE endpoints, neither usable
    public async Task Suppress_refuses_without_a_single_usable_le_endpoint(bool bothLeConnected, LeAudioEndpointOutcome expected)
    {
        // Two inactive LE endpoints with distinct instance ids. With links down the result is
        // BlockedLeLinks, and with links up it is Ambiguous; neither case makes any platform call.
        var platform = new TestPlatform(Le(active: false), Le(active: false) with { InstanceId = "SWD\\MMDEVAPI\\{0.0.0.00000000}.{le2}" }, A2dp());

        var result = await LeAudioClassicAudioEndpoint.SuppressAsync(Primary, bothLeConnected, platform);

        Assert.Equal(expected, result.Outcome);
        Assert.Empty(platform.Calls);
    }

    [Theory]
    [InlineData(new[] { "le", "a2dp" }, LeAudioAudioEndpointState.ClassicA2dpEnabled)]
    [InlineData(new[] { "le", "a2dp-off" }, LeAudioAudioEndpointState.ClassicA2dpDisabled)]
    [InlineData(new[] { "le" }, LeAudioAudioEndpointState.LeAudioOnly)]
    [InlineData(new[] { "a2dp" }, LeAudioAudioEndpointState.LeAudioEndpointMissing)]
    [InlineData(new[] { "le-idle", "a2dp-off" }, LeAudioAudioEndpointState.LeAudioEndpointMissing)]
    [InlineData(new[] { "a2dp", "a2dp2" }, LeAudioAudioEndpointState.Ambiguous)]
    [InlineData(new[] { "other" }, LeAudioAudioEndpointState.Unknown)]
    public void Inspect_classifies_the_headsets_render_endpoints(string[] present, LeAudioAudioEndpointState expected)
    {
        // "other" carries address AABBCCDDEEFF rather than the primary's, so on its own nothing
        // belongs to the headset and the state is Unknown.
        var all = new Dictionary<string, AudioEndpointInfo>
        {
            ["le"] = Le(), ["le-idle"] = Le(active: false), ["a2dp"] = A2dp(), ["a2dp-off"] = A2dp(disabled: true),
            ["a2dp2"] = A2dp() with { InstanceId = "SWD\\MMDEVAPI\\{0.0.0.00000000}.{a2dp2}" },
            ["other"] = Endpoint("other", $@"BTHENUM\{{0000110B-0000-1000-8000-00805F9B34FB}}_VID&0002_PID&0000\7&1&0&AABBCCDDEEFF_C00000000"),
        };

        // Only the listed endpoints are passed to Inspect, as a fresh array.
        Assert.Equal(expected, LeAudioClassicAudioEndpoint.Inspect(Primary, [.. present.Select(p => all[p])]).State);
    }

    [Theory]
    [InlineData("0D BF 11 22 33 44 55 66", 0x665544332211UL)]     // bytes 2..7, little-endian
    [InlineData("0D BF CC BB AA 44 55 66", null)]                  // the primary's own address
    [InlineData("0D BF 11 22 33 44 55 77", null)]                  // another company's upper bytes
    [InlineData("0D BF 11 22 33 44 55", null)]                     // too short
    public void Secondary_address_is_read_from_the_pairing_advertisement(string hex, ulong? expected)
    {
        // Spaces are stripped before hex parsing. In the first row, bytes 2 to 7 read
        // little-endian give 0x665544332211, which shares its upper three bytes 66 55 44 with the
        // primary. The third row gives 0x775544332211, whose upper bytes differ.
        var found = LeAudioPairing.TryParseSecondaryAddress(Primary, Convert.FromHexString(hex.Replace(" ", "")), out var secondary);

        Assert.Equal(expected is not null, found);
        // When no address is found, secondary is 0.
        Assert.Equal(expected ?? 0, secondary);
    }

    [Theory]
    [InlineData(false, LeAudioEndpointOutcome.Disabled, true, false, LeAudioPairingOutcome.PairedWaitingForLinks)]
    [InlineData(true, LeAudioEndpointOutcome.Failed, false, false, LeAudioPairingOutcome.PairedButLeAudioEndpointMissing)]
    [InlineData(true, LeAudioEndpointOutcome.AlreadyLeAudioOnly, true, true, LeAudioPairingOutcome.PairedWithClassicAudio)]
    [InlineData(true, LeAudioEndpointOutcome.AlreadyLeAudioOnly, true, false, LeAudioPairingOutcome.Paired)]
    [InlineData(true, LeAudioEndpointOutcome.Failed, true, false, LeAudioPairingOutcome.PairedWithClassicAudio)]
    public void Outcome_follows_links_then_le_endpoint_then_residual_classic_audio(
        bool bothConnected, LeAudioEndpointOutcome endpoint, bool leActive, bool classicLeft, LeAudioPairingOutcome expected)
    {
        // The inspection state is Unknown in every row. Only the activity of the LE endpoint and
        // the presence of a leftover classic endpoint vary.
        var inspection = new LeAudioEndpointInspection(LeAudioAudioEndpointState.Unknown, Le(leActive), classicLeft ? A2dp() : null);

        // As the rows assert: links down give PairedWaitingForLinks; a Failed result with an
        // inactive LE endpoint gives PairedButLeAudioEndpointMissing; an active LE endpoint with
        // leftover classic audio gives PairedWithClassicAudio; AlreadyLeAudioOnly with no classic
        // audio gives Paired; and Failed with an active LE endpoint and no classic audio still
        // gives PairedWithClassicAudio.
        Assert.Equal(expected, LeAudioPairing.ClassifyOutcome(bothConnected, new LeAudioEndpointResult(endpoint, Inspection: inspection)));
    }

    [Fact]
    public async Task Set_discovery_waits_for_admitted_callbacks_and_refuses_late_ones()
    {
        var discovery = new PairingSetDiscovery();
        // A callback admitted before the close begins holds a handle that must be disposed to
        // release the wait.
        var callback = discovery.TryEnter()!;
        var wait = discovery.WaitAndCloseAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

        // Once WaitAndCloseAsync has started, no further callback is admitted.
        Assert.Null(discovery.TryEnter());
        Assert.False(wait.IsCompleted);
        callback.Dispose();
        // The wait completes with true only after the admitted callback has been disposed.
        Assert.True(await wait);

        var preparation = new PairingSetPreparation();
        // The waiter starts before CompleteAsync. The member callback's exception propagates out
        // of CompleteAsync, and the waiter then completes with false.
        var members = preparation.WaitAsync(CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            preparation.CompleteAsync(true, _ => throw new InvalidOperationException(), CancellationToken.None));
        Assert.False(await members);
    }

    [Fact]
    public void Le_only_devices_survive_a_restart_through_their_file()
    {
        // A unique temp directory per run keeps parallel or repeated runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"le-only-{Guid.NewGuid():N}", "devices.json");
        // Add and Remove write through to the file, and the second Configure reloads from it, so
        // only the primary survives.
        LeAudioOnlyDevices.Configure(path);
        LeAudioOnlyDevices.Add(Primary, "BTHENUM#665544AABBCC", "Enco X3");
        LeAudioOnlyDevices.Add(0x112233445566, "BTHENUM#112233445566", "Other");
        LeAudioOnlyDevices.Remove(0x112233445566);

        LeAudioOnlyDevices.Configure(path);

        Assert.Equal(new LeAudioOnlyDevice(Primary, "BTHENUM#665544AABBCC", "Enco X3"), Assert.Single(LeAudioOnlyDevices.All));
        // Find matches the device id regardless of case.
        Assert.Equal("Enco X3", LeAudioOnlyDevices.Find("bthenum#665544aabbcc")?.Name);
        // Cleanup removes the entry and the temp directory so no state leaks into later tests.
        LeAudioOnlyDevices.Remove(Primary);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
