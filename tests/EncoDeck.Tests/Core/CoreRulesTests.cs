/*
 * The Core rules the headset jobs rest on: the state store, low-battery notices, the connection
 * pop-up policy, address redaction and capability checks.
 */
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Configuration;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Notifications;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.State;

namespace EncoDeck.Tests.Core;

public class DeviceStateStoreTests
{
    private static readonly DeviceIdentity Device = new("dev-1", "Buds", new BluetoothAddress(1));

    /// <summary>
    /// The second update sets the same value and still returns true, but raises no event. The one
    /// event carries a revision one above the one before.
    /// </summary>
    [Fact]
    public void Update_raises_one_change_with_the_next_revision_and_skips_a_no_op()
    {
        var store = new DeviceStateStore();
        store.Reset(DeviceState.Empty with { Device = Device });
        var events = new List<DeviceStateChangedEventArgs>();
        store.StateChanged += (_, e) => events.Add(e);

        Assert.True(store.TryUpdate("dev-1", s => s with { Connection = DeviceConnectionState.ControlReady }));
        Assert.True(store.TryUpdate("dev-1", s => s with { Connection = DeviceConnectionState.ControlReady }));

        var change = Assert.Single(events);
        Assert.Equal(change.Previous.Revision + 1, change.Current.Revision);
        Assert.Equal(DeviceConnectionState.ControlReady, store.Current.Connection);
    }

    /// <summary>
    /// An id other than the stored device's makes TryUpdate return false, with no event and no
    /// change.
    /// </summary>
    [Fact]
    public void Update_for_another_device_is_refused_without_an_event()
    {
        var store = new DeviceStateStore();
        store.Reset(DeviceState.Empty with { Device = Device });
        var raised = false;
        store.StateChanged += (_, _) => raised = true;

        Assert.False(store.TryUpdate("dev-2", s => s with { IsLeAudio = true }));
        Assert.False(raised);
        Assert.False(store.Current.IsLeAudio);
    }
}

public class LowBatteryMonitorTests
{
    /// <summary>
    /// Builds a status with only Left known, observed at the Unix epoch. Its source is Read unless
    /// source says otherwise.
    /// </summary>
    private static BatteryStatus Left(int level, bool charging = false, StateSource source = StateSource.Read) =>
        BatteryStatus.Unknown with { Left = Observed.From(new BatteryReading(level, charging), DateTimeOffset.UnixEpoch, source) };

    /// <summary>
    /// With threshold 20: 18 fires once and 17 stays silent. 25 is above the threshold but does not
    /// rearm, so the next 18 is silent too. 26 rearms, and 18 fires again.
    /// </summary>
    [Fact]
    public void Fires_once_at_the_threshold_and_rearms_only_above_the_hysteresis()
    {
        var monitor = new LowBatteryMonitor();
        Assert.Equal([(BatteryComponent.Left, 18)], monitor.Evaluate(Left(18), 20));
        Assert.Empty(monitor.Evaluate(Left(17), 20));
        Assert.Empty(monitor.Evaluate(Left(25), 20));
        Assert.Empty(monitor.Evaluate(Left(18), 20));
        Assert.Empty(monitor.Evaluate(Left(26), 20));
        Assert.Single(monitor.Evaluate(Left(18), 20));
    }

    /// <summary>
    /// A cached 10 neither fires nor uses up the notice, since the next read of 10 fires. A
    /// charging reading rearms it, so the read of 10 after it fires again.
    /// </summary>
    [Fact]
    public void Charging_rearms_and_cached_readings_never_fire()
    {
        var monitor = new LowBatteryMonitor();
        Assert.Empty(monitor.Evaluate(Left(10, source: StateSource.Cache), 20));
        Assert.Single(monitor.Evaluate(Left(10), 20));
        Assert.Empty(monitor.Evaluate(Left(10, charging: true), 20));
        Assert.Single(monitor.Evaluate(Left(10), 20));
    }
}

public class ConnectionPopupPolicyTests
{
    private static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Rows run in decision order. The setting off wins over everything, and being away wins over
    /// fullscreen. Fullscreen gives SuppressedFullscreen only with SuppressPopupWhenFullscreen set;
    /// otherwise it gives ShowPassThrough. Evaluate takes fullscreen before away, the reverse of
    /// the row order.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, false, PopupDecision.Disabled)]
    [InlineData(true, true, false, false, PopupDecision.SuppressedAway)]
    [InlineData(true, false, true, true, PopupDecision.SuppressedFullscreen)]
    [InlineData(true, false, true, false, PopupDecision.ShowPassThrough)]
    [InlineData(true, false, false, false, PopupDecision.Show)]
    public void Settings_away_and_fullscreen_decide_in_order(bool show, bool away, bool fullscreen, bool suppress, PopupDecision expected)
    {
        var settings = new AppSettings { ShowConnectionPopup = show, SuppressPopupWhenFullscreen = suppress };
        Assert.Equal(expected, new ConnectionPopupPolicy().Evaluate("d", T0, settings, fullscreen, away));
    }

    /// <summary>
    /// The cooldown is kept per device id. Four seconds after a shown pop-up the same device is
    /// held, even for a case-lid trigger, while another device shows. At five seconds the same
    /// device shows again.
    /// </summary>
    [Fact]
    public void A_shown_popup_holds_the_next_one_for_the_cooldown_per_device()
    {
        var policy = new ConnectionPopupPolicy();
        var settings = new AppSettings();
        policy.RecordShown("d", T0);
        Assert.Equal(PopupDecision.Cooldown, policy.Evaluate("d", T0.AddSeconds(4), settings, false, false, trigger: PopupTrigger.CaseLidOpened));
        Assert.Equal(PopupDecision.Show, policy.Evaluate("other", T0.AddSeconds(4), settings, false, false));
        Assert.Equal(PopupDecision.Show, policy.Evaluate("d", T0.AddSeconds(5), settings, false, false));
    }
}

public class BluetoothAddressTests
{
    /// <summary>
    /// The value has a byte above the six address bytes, and ToFullString prints only the low six.
    /// ToString hides all but the last two. The pseudonym is the same for the same salt, changes
    /// with the salt, and reads dev- followed by eight hex digits.
    /// </summary>
    [Fact]
    public void Formats_full_redacted_and_pseudonym_forms()
    {
        var address = new BluetoothAddress(0xFF1A2B3C4D5E6F);
        Assert.Equal("1A:2B:3C:4D:5E:6F", address.ToFullString());
        Assert.Equal("**:**:**:**:5E:6F", address.ToString());
        Assert.Equal(address.ToPseudonym("s"), address.ToPseudonym("s"));
        Assert.NotEqual(address.ToPseudonym("s"), address.ToPseudonym("t"));
        Assert.Matches("^dev-[0-9a-f]{8}$", address.ToPseudonym("s"));
    }
}

public class CapabilityTests
{
    /// <summary>
    /// The second Set for the same capability replaces the first, so the row's support decides.
    /// FitTest was never set, so it is unavailable even with experimental allowed.
    /// </summary>
    [Theory]
    [InlineData(CapabilitySupport.Supported, false, true)]
    [InlineData(CapabilitySupport.Experimental, false, false)]
    [InlineData(CapabilitySupport.Experimental, true, true)]
    [InlineData(CapabilitySupport.Unsupported, true, false)]
    public void Available_only_when_supported_or_experimental_is_allowed(CapabilitySupport support, bool allowExperimental, bool expected)
    {
        var caps = DeviceCapabilities.CreateBuilder()
            .Set(DeviceCapability.NoiseCancellation, CapabilitySupport.Unsupported, "first")
            .Set(DeviceCapability.NoiseCancellation, support, "last")
            .Build();
        Assert.Equal(expected, caps.IsAvailable(DeviceCapability.NoiseCancellation, allowExperimental));
        Assert.False(caps.IsAvailable(DeviceCapability.FitTest, true));
    }
}
