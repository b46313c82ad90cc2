/*
 * Decodes outgoing and incoming byte streams into Oppo frames, records each sent request command
 * as pending, and remembers when the oldest unanswered request went out. A matching response
 * empties the pending set and resets that time. IsSilent compares the stored time with the
 * caller's clock. One lock guards all state, since sends and receives may arrive on different
 * threads.
 */
using EncoDeck.Protocol.Oppo;

namespace EncoDeck.Bluetooth.Gatt;

/// <summary>
/// Tracks whether Oppo commands and responses are actually completing.
/// </summary>
internal sealed class OppoGattReplyTracker
{
    private const ushort BtNameCommand = 0x0419;
    private const ushort LogAcceptCommand = 0x8203;
    private const ushort LogSubscriptionCommand = 0x0200;

    private readonly Lock _gate = new();
    /// <summary>
    /// Each direction gets its own decoder so bytes from one stream never mix into the other's
    /// frames.
    /// </summary>
    private readonly OppoFrameDecoder _sent = new();
    private readonly OppoFrameDecoder _received = new();
    private readonly HashSet<ushort> _pending = [];
    private long? _unansweredSince;

    public void Sent(ReadOnlySpan<byte> data, long now)
    {
        lock (_gate)
        {
            foreach (var frame in _sent.Push(data))
            {
                // Responses and BtNameCommand requests are never tracked, so they never start the
                // silence timer.
                if (frame.IsResponse || frame.Command == BtNameCommand) continue;
                _pending.Add(frame.Command);
                // The ??= keeps the earliest time: sends at 1000 and 2500 leave 1000, so
                // IsSilent(4000) gives 4000 - 1000 = 3000 and returns true.
                _unansweredSince ??= now;
            }
        }
    }

    public bool Received(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            var acknowledged = false;
            foreach (var frame in _received.Push(data))
            {
                if (!frame.IsResponse) continue;
                if (_pending.Contains(frame.BaseCommand) ||
                    (frame.Command == LogAcceptCommand && _pending.Contains(LogSubscriptionCommand)))
                {
                    _pending.Clear();
                    _unansweredSince = null;
                    acknowledged = true;
                }
            }
            return acknowledged;
        }
    }

    public bool IsSilent(long now)
    {
        lock (_gate) return _unansweredSince is { } since && now - since >= 3000;
    }
}
