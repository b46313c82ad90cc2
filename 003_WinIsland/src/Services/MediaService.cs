/*
 * Follows the system media session (Global System Media Transport Controls): title, artist, album,
 * the playing app, artwork, duration and position, and sends play/pause, previous, next and seek
 * to it. Windows reports the position only now and then, so Current extrapolates it from the last
 * report while playing. Updated fires on the thread the change arrived on.
 */
using System.Windows.Media;
using Windows.Media.Control;
using WinIsland.Models;

namespace WinIsland.Services;

public sealed class MediaService : IDisposable
{
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// The snapshot is always replaced whole and never changed in place, so readers that take a
    /// local copy see a consistent set of values.
    /// </summary>
    private MediaSnapshot _snapshot = MediaSnapshot.Empty;
    /// <summary>
    /// The moment at which _snapshot.CurrentPosition was true; Current measures elapsed play time
    /// from here.
    /// </summary>
    private DateTimeOffset _positionTakenAt = DateTimeOffset.Now;
    private bool _disposed;

    public event Action? Updated;

    /// <summary>The last snapshot, with the position moved on by the time since it was reported.</summary>
    public MediaSnapshot Current
    {
        get
        {
            var snapshot = _snapshot;
            // Paused media, and media with no known duration, are returned unchanged. Otherwise a
            // position of 1:00 read 15 s after it was taken shows as 1:15. The value is clamped to
            // the duration, so 2:55 of 3:00 read 10 s later shows 3:00.
            if (!snapshot.IsPlaying || snapshot.Duration <= TimeSpan.Zero) return snapshot;
            var position = snapshot.CurrentPosition + (DateTimeOffset.Now - _positionTakenAt);
            return snapshot with { CurrentPosition = position > snapshot.Duration ? snapshot.Duration : position };
        }
    }

    public async Task StartAsync()
    {
        try
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // Each change of current session re-runs AttachAsync without awaiting it, so handlers
            // move to the new session.
            _manager.CurrentSessionChanged += (_, _) => _ = AttachAsync();
            await AttachAsync();
        }
        catch (Exception)
        {
            // If the manager cannot be obtained, it stays null. AttachAsync then returns at once,
            // and the snapshot stays empty because nothing calls RefreshAsync.
            _manager = null;
        }
    }

    private async Task AttachAsync()
    {
        if (_disposed || _manager is null) return;
        // The old session's handlers are removed before _session is replaced. Otherwise events
        // from a session that is no longer current would keep triggering refreshes.
        Detach();
        _session = _manager.GetCurrentSession();
        if (_session is not null)
        {
            _session.MediaPropertiesChanged += OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged += OnPlaybackInfoChanged;
            _session.TimelinePropertiesChanged += OnTimelineChanged;
        }
        // Refresh runs even with no session, so the snapshot becomes Empty and listeners hear of
        // it.
        await RefreshAsync();
    }

    private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) => _ = RefreshAsync();
    private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args) => _ = RefreshAsync();
    private void OnTimelineChanged(GlobalSystemMediaTransportControlsSession sender, TimelinePropertiesChangedEventArgs args) => _ = RefreshAsync();

    public async Task RefreshAsync()
    {
        // A local copy is used because AttachAsync can swap _session while this method is
        // awaiting.
        var session = _session;
        if (session is null)
        {
            _snapshot = MediaSnapshot.Empty;
            Updated?.Invoke();
            return;
        }
        try
        {
            var properties = await session.TryGetMediaPropertiesAsync();
            var playback = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            // Artwork is decoded at 256 pixels through the notification watcher's helper. A
            // failure there gives null art and keeps the rest of the snapshot.
            var art = properties.Thumbnail is { } thumbnail ? await ReadArtAsync(thumbnail) : null;
            // When the app reports no update time, the position is taken as current now rather
            // than extrapolated from the year-one default.
            _positionTakenAt = timeline.LastUpdatedTime == default ? DateTimeOffset.Now : timeline.LastUpdatedTime;
            _snapshot = new MediaSnapshot
            {
                HasSession = true,
                IsPlaying = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                Title = properties.Title ?? string.Empty,
                Artist = properties.Artist ?? string.Empty,
                Album = properties.AlbumTitle ?? string.Empty,
                App = session.SourceAppUserModelId ?? string.Empty,
                Art = art,
                Duration = timeline.EndTime - timeline.StartTime,
                CurrentPosition = timeline.Position,
            };
        }
        catch (Exception)
        {
            // Any failure while reading clears the snapshot; Updated still fires below, so the UI
            // drops the stale values.
            _snapshot = MediaSnapshot.Empty;
        }
        Updated?.Invoke();
    }

    private static async Task<ImageSource?> ReadArtAsync(Windows.Storage.Streams.IRandomAccessStreamReference reference)
    {
        try { return await SystemNotificationWatcher.ReadBitmapAsync(reference, 256); }
        catch (Exception) { return null; }
    }

    public async Task TogglePlayPauseAsync()
    {
        if (_session is { } s) await s.TryTogglePlayPauseAsync();
    }

    public async Task PreviousAsync()
    {
        if (_session is { } s) await s.TrySkipPreviousAsync();
    }

    public async Task NextAsync()
    {
        if (_session is { } s) await s.TrySkipNextAsync();
    }

    public async Task SeekAsync(TimeSpan position)
    {
        if (_session is not { } s) return;
        // The position is passed in ticks (100 ns units). Only on success is the local snapshot
        // moved at once, without waiting for the next timeline event.
        if (await s.TryChangePlaybackPositionAsync(position.Ticks))
        {
            _positionTakenAt = DateTimeOffset.Now;
            _snapshot = _snapshot with { CurrentPosition = position };
            Updated?.Invoke();
        }
    }

    private void Detach()
    {
        if (_session is null) return;
        _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
        _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
        _session.TimelinePropertiesChanged -= OnTimelineChanged;
    }

    public void Dispose()
    {
        // Set first, so an AttachAsync started by a late session change returns without
        // subscribing to a new session.
        _disposed = true;
        Detach();
        _session = null;
    }
}
