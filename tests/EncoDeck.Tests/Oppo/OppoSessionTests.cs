/*
 * The session's error paths and the Link-V1 codec rules the OPPO jobs rest on: a silent device, a
 * reply with another sequence or command, a link that drops or fails to write or read, and frames that
 * arrive split, behind garbage, with a bad length, or in fragments.
 */
using EncoDeck.Protocol.Oppo;
using EncoDeck.Protocol.Transport;
using EncoDeck.Tests.Support;

namespace EncoDeck.Tests.Oppo;

public sealed class OppoSessionTests
{
    /// <summary>
    /// Battery query with an empty payload, shared by every test here.
    /// </summary>
    private static readonly OppoRequest Battery = new(OppoCommand.QueryBattery, []);

    private static OppoSession Start(IDuplexByteChannel channel)
    {
        var session = new OppoSession(channel);
        // The session is started before any test sends a request.
        session.Start();
        return session;
    }

    [Fact]
    public async Task Silent_device_times_out()
    {
        // No Device is set, so no write is ever answered.
        await using var session = Start(new InMemoryDuplexChannel());
        var result = await session.RequestAsync(Battery, TimeSpan.FromMilliseconds(100));
        Assert.Equal(RequestStatus.Timeout, result.Status);
        // A timeout fails only that request; the session stays open.
        Assert.True(session.IsOpen);
    }

    [Theory]
    [InlineData(0x8106, 0x7F, RequestStatus.Success, 0)] // another sequence: the command identifies the reply
    [InlineData(0x810C, 0x01, RequestStatus.Timeout, 1)] // another command: not this request's reply
    public async Task Reply_is_matched_by_command(ushort command, byte sequence, RequestStatus expected, int unsolicitedFrames)
    {
        var unsolicited = 0;
        // Every write is answered with one frame of the row's command and sequence.
        var channel = new InMemoryDuplexChannel { Device = _ => [new OppoFrame(command, sequence, [0]).Encode()] };
        await using var session = Start(channel);
        session.UnsolicitedFrame += (_, _) => Interlocked.Increment(ref unsolicited);
        // The matching case gets 3 s of headroom, while the timeout case ends after 300 ms.
        var result = await session.RequestAsync(Battery, TimeSpan.FromMilliseconds(expected == RequestStatus.Success ? 3000 : 300));
        Assert.Equal(expected, result.Status);
        // A reply that matches no request is raised as UnsolicitedFrame instead. The wait polls
        // until the count reaches 0 or 1 as expected.
        await InMemoryDuplexChannel.WaitUntilAsync(() => Volatile.Read(ref unsolicited) == unsolicitedFrames);
    }

    [Fact]
    public async Task Dropped_link_closes_the_session_and_ends_the_pending_request()
    {
        var channel = new InMemoryDuplexChannel();
        await using var session = Start(channel);
        SessionCloseReason? reason = null;
        session.Closed += (_, e) => reason = e.Reason;
        var pending = session.RequestAsync(Battery, TimeSpan.FromSeconds(5));
        // The test waits until the request is on the wire, so the close lands while it is pending.
        await InMemoryDuplexChannel.WaitUntilAsync(() => channel.Written.Count > 0);
        channel.Close();
        Assert.Equal(RequestStatus.Closed, (await pending).Status);
        Assert.Equal(SessionCloseReason.RemoteClosed, reason);
        // Once closed, new requests end as Closed at once.
        Assert.Equal(RequestStatus.Closed, (await session.RequestAsync(Battery)).Status);
    }

    [Fact]
    public async Task Failed_write_is_a_transport_error()
    {
        // The in-memory channel runs Device on each write, so throwing here makes the write itself
        // fail.
        var channel = new InMemoryDuplexChannel { Device = _ => throw new IOException("link lost") };
        await using var session = Start(channel);
        SessionCloseReason? reason = null;
        session.Closed += (_, e) => reason = e.Reason;
        Assert.Equal(RequestStatus.TransportError, (await session.RequestAsync(Battery)).Status);
        Assert.Equal(SessionCloseReason.TransportError, reason);
        Assert.False(session.IsOpen);
    }

    /// <summary>A link whose read fails when the test breaks it, as a transport that errors mid-session.</summary>
    private sealed class BreakingChannel : IDuplexByteChannel
    {
        /// <summary>
        /// Every ReadAsync returns this one task. Faulting it breaks the read loop. Asynchronous
        /// continuations keep the session's handling off the thread that calls SetException.
        /// </summary>
        public readonly TaskCompletionSource<int> Read = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Written with Interlocked and read with Volatile.Read, because the session writes on its
        /// own flow while the test polls.
        /// </summary>
        public int Writes;
        public string Description => "breaking test channel";
        public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Writes);
            return ValueTask.CompletedTask;
        }
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => new(Read.Task);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Failed_read_ends_the_pending_request_as_a_transport_error()
    {
        var channel = new BreakingChannel();
        await using var session = Start(channel);
        var pending = session.RequestAsync(Battery, TimeSpan.FromSeconds(5));
        await InMemoryDuplexChannel.WaitUntilAsync(() => Volatile.Read(ref channel.Writes) > 0);
        // The read is broken only after the request was written, so it is the pending request that
        // must fail.
        channel.Read.SetException(new IOException("link lost"));
        Assert.Equal(RequestStatus.TransportError, (await pending).Status);
    }

    [Fact]
    public void Decoder_resyncs_after_garbage_and_a_bad_length_and_joins_split_frames()
    {
        var frame = new OppoFrame(0x8106, 3, [0, 1, 1, 80]).Encode();
        var badLength = (byte[])frame.Clone();
        // Byte 7 is changed, so this copy fails the length check.
        badLength[7] = 9; // the packet's payload length no longer agrees with Lv
        byte[] stream = [0x01, 0xAA, 0x55, .. badLength, .. frame];
        var decoder = new OppoFrameDecoder();
        // The last four bytes go in a second Push, so the good frame has to be joined across
        // calls.
        var split = stream.Length - 4;
        var frames = decoder.Push(stream.AsSpan(0, split)).Concat(decoder.Push(stream.AsSpan(split))).ToList();
        var decoded = Assert.Single(frames);
        Assert.Equal((ushort)0x8106, decoded.Command);
        Assert.Equal([0, 1, 1, 80], decoded.Payload);
        // The three garbage bytes and the whole bad frame are discarded, and none of the good
        // frame. Nothing is left pending after it decodes.
        Assert.Equal(3 + badLength.Length, decoder.DiscardedBytes);
        Assert.Equal(0, decoder.PendingBytes);
    }

    [Fact]
    public void Long_packet_is_fragmented_and_reassembled()
    {
        var payload = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        // A 1000-byte payload needs two link frames, each within MaxLinkFrameLength. The decoder
        // must join them back into one frame.
        var links = new OppoFrame(0x0418, 5, payload).EncodeLinkFrames();
        Assert.Equal(2, links.Count);
        Assert.All(links, l => Assert.True(l.Length <= OppoFrame.MaxLinkFrameLength));
        var decoder = new OppoFrameDecoder();
        var decoded = Assert.Single(links.SelectMany(l => decoder.Push(l)));
        Assert.Equal(payload, decoded.Payload);
    }
}
