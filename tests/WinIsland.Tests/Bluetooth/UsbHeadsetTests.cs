/*
 * The Razer Barracuda X receiver's settings as DeviceManager wires them: the settings controller
 * over UsbHeadsetSettings' report engine, talking to a receiver that answers PA requests with PI
 * frames. A write must reach the receiver as a set frame and be confirmed by read-back before the
 * store shows it.
 */
using System.Threading.Channels;
using EncoDeck.Bluetooth.Usb;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
using EncoDeck.Protocol.Brands.Usb;

namespace WinIsland.Tests.Bluetooth;

public sealed class UsbHeadsetTests
{
    private const ushort Product = 0x0550;

    /// <summary>The receiver: remembers written settings and answers on report id 2.</summary>
    private sealed class BarracudaReceiver
    {
        private readonly Channel<byte[]> _replies = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// Keyed by setting command. Auto power-off 0x11 starts at 15, which the rejected-write
        /// test expects to survive.
        /// </summary>
        public Dictionary<byte, byte[]> Values { get; } = new() { [0x0D] = [0], [0x0F] = [0, 5, 5, 5, 5, 5, 5, 5, 5, 5], [0x10] = [0], [0x11] = [15] };
        public List<byte[]> SetFrames { get; } = [];
        public bool IgnoreSets;

        /// <summary>
        /// Report layout: byte 4 is the group, byte 5 the sequence, byte 6 the body length, and the
        /// body starts at byte 7.
        /// </summary>
        public Task Send(byte[] report, CancellationToken ct)
        {
            byte seq = report[5];
            byte[] body = report[7..(7 + report[6])];
            // A group 14 request is acknowledged with an empty body.
            if (report[4] == 14) Reply(seq);                       // remote mode on or off: acknowledged
            else if ((body[0] & 0x80) != 0)
            {
                SetFrames.Add(body);
                // With IgnoreSets, the set is still acknowledged but not stored, so the following
                // read-back returns the old value.
                if (!IgnoreSets) Values[(byte)(body[0] & 0x7F)] = body[3..];
                Reply(seq, body[0], 0, 0);
            }
            else Reply(seq, [body[0], 1, (byte)Values[body[0]].Length, .. Values[body[0]]]);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike a queue that faults when empty, this waits until a reply is written or the token
        /// is cancelled.
        /// </summary>
        public async Task<byte[]?> Receive(CancellationToken ct) => await _replies.Reader.ReadAsync(ct);

        private void Reply(byte seq, params byte[] body)
        {
            byte[] report = new byte[64];
            // Report id 2, a length of ten header bytes plus the body, then a group 8 "PI" header
            // echoing the sequence.
            byte[] frame = [2, (byte)(10 + body.Length), (byte)'P', (byte)'I', 8, seq, 0, 0, 0, 0, (byte)body.Length, 0, .. body];
            frame.CopyTo(report, 0);
            _replies.Writer.TryWrite(report);
        }
    }

    private static async Task<(UsbHeadsetSettingsController Controller, DeviceStateStore Store, BarracudaReceiver Receiver)> CreateAsync()
    {
        var identity = new DeviceIdentity("USB#1532_0550", "Razer Barracuda X", new BluetoothAddress(0)) { Transport = DeviceTransport.Usb };
        var profile = new UsbHeadsetProfile("razer", "barracuda-x", "Razer Barracuda X", [], true,
            [RazerPaSetting.Equalizer, RazerPaSetting.CustomEqualizer, RazerPaSetting.DoNotDisturb, RazerPaSetting.AutoPowerOff]);
        var store = new DeviceStateStore();
        store.Reset(DeviceState.Empty with { Device = identity, Profile = profile, Connection = DeviceConnectionState.UsbHeadsetConnected });
        var receiver = new BarracudaReceiver();
        var controller = new UsbHeadsetSettingsController(identity.DeviceId, store, new SemaphoreSlim(1, 1),
            (settings, ct) => UsbHeadsetSettings.ReadReportsAsync(Product, settings, receiver.Send, receiver.Receive, ct),
            (setting, values, ct) => UsbHeadsetSettings.WriteReportsAsync(Product, setting, values, receiver.Send, receiver.Receive, ct));
        // A forced sync loads the receiver's values into the store before any test step, so the
        // starting values come from Values.
        await controller.SyncAsync(linked: true, force: true, CancellationToken.None);
        return (controller, store, receiver);
    }

    [Fact]
    public async Task Do_not_disturb_write_is_sent_and_confirmed_by_read_back()
    {
        var (controller, store, receiver) = await CreateAsync();
        Assert.False(store.Current.Toggles[DeviceToggle.DoNotDisturb].Value);

        var result = await controller.SetToggleAsync(DeviceToggle.DoNotDisturb, true, CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        // Assert.Single requires exactly one set frame: the do-not-disturb command 0x10 with its
        // top bit set, carrying value 1.
        Assert.Equal([0x90, 0, 1, 1], Assert.Single(receiver.SetFrames));
        Assert.True(store.Current.Toggles[DeviceToggle.DoNotDisturb].Value);
    }

    [Fact]
    public async Task A_write_the_receiver_does_not_keep_is_rejected_and_the_store_keeps_the_device_value()
    {
        var (controller, store, receiver) = await CreateAsync();
        receiver.IgnoreSets = true;

        // Assert.Single requires the store to expose exactly one option among the four settings;
        // it is written as 30.
        var result = await controller.SetOptionAsync(Assert.Single(store.Current.Options.Keys), 30, CancellationToken.None);

        Assert.Equal(CommandStatus.Rejected, result.Status);
        Assert.NotEmpty(receiver.SetFrames);
        // The read-back still returns 15, so the store must keep the device's value rather than
        // the requested 30.
        Assert.Equal(15, store.Current.Options.Values.Single().Value.Value);
    }
}
