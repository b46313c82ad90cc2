/*
 * The OPPO GATT reply tracker: an unanswered request makes the link silent after three seconds,
 * and only a response to a pending command (or the log-accept answer to a log subscription)
 * counts as an answer.
 */
using EncoDeck.Bluetooth.Gatt;
using EncoDeck.Protocol.Oppo;

namespace WinIsland.Tests.Bluetooth;

public sealed class OppoGattReplyTrackerTests
{
    private static byte[] Frame(ushort command) => new OppoFrame(command, 1, [0x00]).Encode();

    [Fact]
    public void An_unanswered_request_goes_silent_after_three_seconds_until_its_split_reply_arrives()
    {
        var tracker = new OppoGattReplyTracker();
        tracker.Sent(Frame(0x0105), now: 1000);
        tracker.Sent(Frame(0x0106), now: 2500);

        Assert.False(tracker.IsSilent(3999));
        Assert.True(tracker.IsSilent(4000));

        var reply = Frame(0x8106);
        Assert.False(tracker.Received(reply.AsSpan(0, 4)));
        Assert.True(tracker.Received(reply.AsSpan(4)));
        Assert.False(tracker.IsSilent(10_000));
    }

    [Theory]
    [InlineData(0x0200, 0x8203, true)]   // log accept answers a log subscription
    [InlineData(0x0105, 0x8107, false)]  // response to another command
    [InlineData(0x0105, 0x0105, false)]  // a request from the device is no answer
    [InlineData(0x0419, 0x8419, false)]  // the name command is never tracked
    public void Only_a_response_to_a_pending_command_acknowledges(int sent, int received, bool acknowledged)
    {
        var tracker = new OppoGattReplyTracker();
        tracker.Sent(Frame((ushort)sent), now: 0);

        Assert.Equal(acknowledged, tracker.Received(Frame((ushort)received)));
    }
}
