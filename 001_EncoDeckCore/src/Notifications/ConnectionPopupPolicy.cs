/*
 * Decides whether a connection pop-up may show for a device, and keeps the time each device last
 * had one. Evaluate checks, in order, the setting, the away state, fullscreen and a per-device
 * time window. It only reads those times, so callers must call RecordShown after a pop-up really
 * shows, or the window never starts.
 */
using EncoDeck.Core.Configuration;
using EncoDeck.Core.State;

namespace EncoDeck.Core.Notifications;

public sealed class ConnectionPopupPolicy
{
    private readonly Dictionary<string, DateTimeOffset> _lastShown = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public TimeSpan Cooldown { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan LidDebounce { get; init; } = TimeSpan.FromSeconds(5);

    public PopupDecision Evaluate(
        string deviceId,
        DateTimeOffset now,
        AppSettings settings,
        bool isFullscreen,
        bool isAway,
        bool isExclusiveFullscreen = false,
        PopupTrigger trigger = PopupTrigger.Connected)
    {
        if (!settings.ShowConnectionPopup)
        {
            return PopupDecision.Disabled;
        }

        if (isAway)
        {
            return PopupDecision.SuppressedAway;
        }

        if (isExclusiveFullscreen)
        {
            return PopupDecision.SuppressedFullscreen;
        }

        if (isFullscreen && settings.SuppressPopupWhenFullscreen)
        {
            return PopupDecision.SuppressedFullscreen;
        }

        var lidTrigger = trigger == PopupTrigger.CaseLidOpened;

        // Both windows share one timestamp per device. With the defaults, a Connected pop-up at 0s
        // therefore blocks a lid pop-up until 5s.
        var window = lidTrigger ? LidDebounce : Cooldown;
        lock (_gate)
        {
            if (_lastShown.TryGetValue(deviceId, out var last) && now - last < window)
            {
                return PopupDecision.Cooldown;
            }
        }

        // Fullscreen that the setting does not suppress still shows, as a pass-through decision.
        return isFullscreen ? PopupDecision.ShowPassThrough : PopupDecision.Show;
    }

    public void RecordShown(string deviceId, DateTimeOffset now)
    {
        lock (_gate)
        {
            _lastShown[deviceId] = now;
        }
    }
}
