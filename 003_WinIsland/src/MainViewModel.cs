/*
 * Adapts a hub of system services into bindable properties for the overlay. Each service event is
 * routed to an Apply method that copies that service's current state into properties that raise
 * change notifications. The constructor runs every Apply once, so the view starts from live values
 * instead of field defaults. Two dispatcher timers refresh the clock once a second and the media
 * position twice a second. Derived properties such as HasIdleStatus, counts and visibility are not
 * stored and are re-announced by hand whenever a source changes. Settings properties read and
 * write the shared settings object directly, save on every real change, then tell the affected
 * service or island window to reapply.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WinIsland.Infrastructure;
using WinIsland.Models;
using WinIsland.Services;
using WinIsland.Services.Usage;

namespace WinIsland;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Settings properties read straight through this hub, while all other properties hold the last
    /// values copied from it by the Apply methods.
    /// </summary>
    private readonly ServiceHub _s;
    /// <summary>
    /// Fixed zh-CN culture used only for the date strings, so month and weekday names come out in
    /// Chinese whatever the user's regional settings are.
    /// </summary>
    private static readonly CultureInfo Chinese = CultureInfo.GetCultureInfo("zh-CN");
    /// <summary>
    /// Drives TickClock once a second; a DispatcherTimer ticks on the UI thread, so the handler can
    /// set bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Polls the media position every 500 ms, independent of Media.Updated, so the slider keeps
    /// moving; TickPosition skips the work when nothing plays or the user is dragging.
    /// </summary>
    private readonly DispatcherTimer _positionTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// Placeholder texts shown only until the constructor's first TickClock replaces them.
    /// </summary>
    private string _timeText = "--:--", _timeWithSecondsText = "--:--:--", _dateText = string.Empty, _fullDateText = string.Empty, _weekText = string.Empty, _uptimeText = string.Empty;
    private bool _hasMedia, _isPlaying;
    private string _mediaTitle = "暂无正在播放", _mediaArtist = string.Empty, _mediaAlbum = string.Empty, _mediaSource = "WinIsland";
    private ImageSource? _mediaArt;
    /// <summary>
    /// Duration starts at 1, not 0, so a slider bound to it has a non-empty range before any media
    /// arrives; ApplyMedia keeps the same floor.
    /// </summary>
    private double _mediaPosition, _mediaDuration = 1;
    private string _positionText = "0:00", _durationText = "0:00", _playPauseGlyph = "\uE768";
    private bool _canSeek;
    private double _volumePercent, _audioPeak;
    /// <summary>
    /// Starts as an empty array and is never set to null, because ApplyAudioSpectrum substitutes an
    /// empty array for a null spectrum.
    /// </summary>
    private float[] _audioSpectrum = [];
    private bool _isMuted;
    private string _muteGlyph = "\uE767", _outputDeviceName = "播放设备", _outputDeviceGlyph = "\uE7F5";
    private double _brightnessPercent;
    private bool _isBrightnessAvailable;
    /// <summary>
    /// Defaults assume a full battery is present until ApplyPower overwrites them during
    /// construction.
    /// </summary>
    private int _batteryPercent = 100;
    private bool _isCharging, _hasBattery = true;
    private string _batteryDisplayText = "100%", _powerStateText = "已接通电源", _batteryTimeText = string.Empty;
    private double[] _cpuSamples = [];
    private double _cpuPercent;
    private double _ramPercent;
    private string _ramUsedText = string.Empty;
    private double[] _ramSamples = [];
    private string _netDownText = "0 B/s", _netUpText = "0 B/s";
    private double[] _netSamples = [];
    private string _diskText = string.Empty, _adapterText = "网络";
    private bool _micInUse, _cameraInUse, _capsLockOn;
    private string _micStatusText = "麦克风空闲", _cameraStatusText = "摄像头空闲", _capsStatusText = "大写锁定关闭";

    /// <summary>
    /// Defaults match what ApplyTimers produces for an idle timer that was never started, e.g.
    /// FormatTimer of zero gives 00:00 and FormatStopwatch of zero gives 00:00.0.
    /// </summary>
    private string _countdownText = "00:00", _countdownLabel = "计时", _countdownStatusText = "准备就绪", _countdownButtonText = "开始";
    private double _countdownProgress;
    private bool _countdownActive, _countdownPaused, _stopwatchRunning;
    private string _stopwatchText = "00:00.0", _stopwatchButtonText = "开始";
    private int _unreadCount;

    /// <summary>
    /// Subscribes to every service event first and then pulls current state once through the same
    /// Apply methods. Bound properties therefore hold live values by the time the view reads them,
    /// and later events reuse exactly the same mapping.
    /// </summary>
    public MainViewModel(ServiceHub services)
    {
        _s = services;

        _s.Media.Updated += ApplyMedia;
        _s.Audio.Changed += OnAudioChanged;
        _s.Audio.PeakChanged += ApplyAudioPeak;
        _s.AudioSpectrum.SpectrumChanged += ApplyAudioSpectrum;
        _s.Audio.DevicesChanged += RefreshOutputDevices;
        // HasIdleStatus also depends on the buds battery, which is not mirrored here, so any buds
        // property change re-announces it.
        _s.Buds.PropertyChanged += OnBudsChanged;
        _s.Brightness.Changed += OnBrightnessChanged;
        _s.Power.Updated += ApplyPower;
        _s.Monitor.Updated += ApplyMonitor;
        _s.Sensors.Changed += ApplySensors;
        _s.Timers.Updated += ApplyTimers;
        // The clipboard and shelf collections belong to their services and are bound as they are;
        // only the derived flag and count text need re-raising here.
        _s.Clipboard.Items.CollectionChanged += OnClipboardItemsChanged;
        _s.Shelf.Items.CollectionChanged += OnShelfItemsChanged;
        // AddAlert and ClearAlerts rely on this handler to refresh the unread count and count
        // text, because neither calls UpdateAlertMeta itself.
        Alerts.CollectionChanged += (_, _) => UpdateAlertMeta();

        _clockTimer.Tick += (_, _) => TickClock();
        _clockTimer.Start();
        _positionTimer.Tick += (_, _) => TickPosition();
        _positionTimer.Start();

        // Without these explicit first calls every property would show its field default until the
        // first event or timer tick, which for the clock is a full second away.
        TickClock();
        ApplyMedia();
        ApplyAudio();
        RefreshOutputDevices();
        ApplyBrightness();
        ApplyPower();
        ApplyMonitor();
        ApplySensors();
        ApplyTimers();
        OnClipboardChanged();
        OnShelfChanged();
        UpdateAlertMeta();
    }

    // ===== Glance =====

    public string TimeText { get => _timeText; private set => Set(ref _timeText, value); }
    public string TimeWithSecondsText { get => _timeWithSecondsText; private set => Set(ref _timeWithSecondsText, value); }
    public string DateText { get => _dateText; private set => Set(ref _dateText, value); }
    public string FullDateText { get => _fullDateText; private set => Set(ref _fullDateText, value); }
    public string WeekText { get => _weekText; private set => Set(ref _weekText, value); }
    public string UptimeText { get => _uptimeText; private set => Set(ref _uptimeText, value); }

    private void TickClock()
    {
        // Reads local time once, so all texts describe the same instant even if a second boundary
        // passes between the lines below.
        var now = DateTime.Now;
        // Invariant culture with HH gives a 24-hour clock, e.g. 14:05, regardless of the user's
        // AM/PM setting.
        TimeText = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        TimeWithSecondsText = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        DateText = now.ToString("M月d日 ddd", Chinese);
        FullDateText = now.ToString("yyyy年M月d日 dddd", Chinese);
        // ISO 8601 weeks start on Monday, so the first days of January can still report the last
        // week of the previous year.
        WeekText = $"第 {ISOWeek.GetWeekOfYear(now)} 周";
        // Refreshed here every second as well as in ApplyMonitor, both times through FormatUptime.
        UptimeText = FormatUptime(_s.Monitor.Uptime);
    }

    // ===== Media =====

    public bool HasMedia { get => _hasMedia; private set => Set(ref _hasMedia, value); }
    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
    public string MediaTitle { get => _mediaTitle; private set => Set(ref _mediaTitle, value); }
    public string MediaArtist { get => _mediaArtist; private set => Set(ref _mediaArtist, value); }
    public string MediaAlbum { get => _mediaAlbum; private set => Set(ref _mediaAlbum, value); }
    public string MediaSource { get => _mediaSource; private set => Set(ref _mediaSource, value); }
    public ImageSource? MediaArt { get => _mediaArt; private set => Set(ref _mediaArt, value); }
    /// <summary>
    /// Negative positions are clamped to 0 before storing, so the slider never goes left of its
    /// start.
    /// </summary>
    public double MediaPosition { get => _mediaPosition; private set => Set(ref _mediaPosition, Math.Max(0, value)); }
    public double MediaDuration { get => _mediaDuration; private set => Set(ref _mediaDuration, value); }
    public string PositionText { get => _positionText; private set => Set(ref _positionText, value); }
    public string DurationText { get => _durationText; private set => Set(ref _durationText, value); }
    public string PlayPauseGlyph { get => _playPauseGlyph; private set => Set(ref _playPauseGlyph, value); }
    public bool CanSeek { get => _canSeek; private set => Set(ref _canSeek, value); }

    /// <summary>Set while the user is dragging the slider so the position timer doesn't move the thumb.</summary>
    public bool IsSeeking { get; set; }

    private void ApplyMedia()
    {
        // Reads one snapshot and derives every media property from it, so title, state and
        // duration stay consistent with each other.
        var snap = _s.Media.Current;
        HasMedia = snap.HasSession;
        IsPlaying = snap.IsPlaying;
        // The title falls back in two steps: no session gives the idle text, and a session with a
        // blank title gives the unknown-track text.
        MediaTitle = snap.HasSession ? string.IsNullOrWhiteSpace(snap.Title) ? "未知曲目" : snap.Title : "暂无正在播放";
        MediaArtist = !snap.HasSession ? "播放任意媒体后即可上岛" : string.IsNullOrWhiteSpace(snap.Artist) ? "未知艺术家" : snap.Artist;
        MediaAlbum = snap.Album;
        MediaSource = snap.HasSession ? snap.App : "WinIsland";
        MediaArt = snap.Art;
        // A zero duration becomes 1 second for the slider maximum, while CanSeek below stays false
        // for it; DurationText still shows the real value, here 0:00.
        MediaDuration = Math.Max(1, snap.Duration.TotalSeconds);
        DurationText = FormatTime(snap.Duration);
        PlayPauseGlyph = snap.IsPlaying ? "\uE769" : "\uE768";
        CanSeek = snap.Duration > TimeSpan.Zero;
        // Refreshes the position at once on a media change instead of waiting up to 500 ms for the
        // timer, unless a drag is in progress.
        if (!IsSeeking) TickPosition();
    }

    private void TickPosition()
    {
        // After the session ends this returns early, so MediaPosition and PositionText keep their
        // last values; during a drag the thumb stays where the user holds it.
        if (!HasMedia || IsSeeking) return;
        var pos = _s.Media.Current.CurrentPosition;
        MediaPosition = pos.TotalSeconds;
        PositionText = FormatTime(pos);
    }

    // ===== Volume / mute / output device =====

    public double VolumePercent { get => _volumePercent; private set => Set(ref _volumePercent, value); }
    public double AudioPeak { get => _audioPeak; private set => Set(ref _audioPeak, value); }
    public float[] AudioSpectrum { get => _audioSpectrum; private set => Set(ref _audioSpectrum, value); }
    public bool IsMuted { get => _isMuted; private set => Set(ref _isMuted, value); }
    public string MuteGlyph { get => _muteGlyph; private set => Set(ref _muteGlyph, value); }

    private void ApplyAudio()
    {
        // Scales the service volume by 100 and rounds to one decimal, e.g. 0.4567 becomes 45.7.
        VolumePercent = Math.Round(_s.Audio.Volume * 100, 1);
        IsMuted = _s.Audio.IsMuted;
        MuteGlyph = _s.Audio.IsMuted ? "\uE74F" : "\uE767";
    }

    private void ApplyAudioPeak(float peak)
    {
        // NaN or infinity becomes 0, and finite values are clamped to 0..1, e.g. a peak of 1.3
        // shows as 1.
        AudioPeak = double.IsFinite(peak) ? Math.Clamp(peak, 0f, 1f) : 0;
    }

    private void ApplyAudioSpectrum(float[] spectrum)
    {
        AudioSpectrum = spectrum ?? [];
    }

    public string OutputDeviceName { get => _outputDeviceName; private set => Set(ref _outputDeviceName, value); }
    public string OutputDeviceGlyph { get => _outputDeviceGlyph; private set => Set(ref _outputDeviceGlyph, value); }

    public ObservableCollection<AudioOutputDevice> OutputDevices { get; } = new();

    /// <summary>
    /// Public so the view can request a rescan, in addition to the DevicesChanged event. It mirrors
    /// the service list into OutputDevices with a glyph per device, then takes the header name and
    /// glyph from the entry flagged as default. With no default entry, the fallback name and the
    /// same glyph DeviceGlyph returns for unrecognised devices are used.
    /// </summary>
    public void RefreshOutputDevices()
    {
        // Captured once, so the list and the default-device header come from the same enumeration.
        var devices = _s.Audio.GetOutputDevices();
        // Items are new objects on every refresh, so references held to earlier items no longer
        // belong to the list.
        OutputDevices.Clear();
        foreach (var d in devices)
            OutputDevices.Add(new AudioOutputDevice { Id = d.Id, Name = d.Name, IsDefault = d.IsDefault, Glyph = DeviceGlyph(d.FormFactor, d.Name) });

        var def = devices.FirstOrDefault(d => d.IsDefault);
        OutputDeviceName = def?.Name ?? "未找到播放设备";
        OutputDeviceGlyph = def is null ? "\uE7F5" : DeviceGlyph(def.FormFactor, def.Name);
    }

    /// <summary>
    /// Chooses one of three glyphs from the endpoint form factor and falls back to name matching
    /// for other form factors. Checks run in order, so the headphone test wins: a device named "USB
    /// Headset (HDMI)" gets the headphone glyph. Matching is case-insensitive, so "Headphones" and
    /// "HEADSET" both match.
    /// </summary>
    private static string DeviceGlyph(int formFactor, string name)
    {
        // PKEY_AudioEndpoint_FormFactor: 3 = Headphones, 5 = Headset.
        if (formFactor is 3 or 5
            || name.Contains("耳机", StringComparison.OrdinalIgnoreCase)
            || name.Contains("headphone", StringComparison.OrdinalIgnoreCase)
            || name.Contains("headset", StringComparison.OrdinalIgnoreCase)) return "\uE7F6";
        // 8 = SPDIF, 9 = DigitalAudioDisplayDevice, plus name-based HDMI/display.
        if (formFactor is 8 or 9 || name.Contains("HDMI", StringComparison.OrdinalIgnoreCase) || name.Contains("显示器", StringComparison.OrdinalIgnoreCase)) return "\uE7F4";
        return "\uE7F5";
    }

    // ===== Brightness =====

    public double BrightnessPercent { get => _brightnessPercent; private set => Set(ref _brightnessPercent, value); }
    public bool IsBrightnessAvailable { get => _isBrightnessAvailable; private set => Set(ref _isBrightnessAvailable, value); }

    private void ApplyBrightness()
    {
        // Copied as reported; availability is a separate flag, so the view can hide the control
        // when the service reports none.
        BrightnessPercent = _s.Brightness.Percent;
        IsBrightnessAvailable = _s.Brightness.IsAvailable;
    }

    // ===== Battery =====

    public int BatteryPercent { get => _batteryPercent; private set => Set(ref _batteryPercent, value); }
    public bool IsCharging { get => _isCharging; private set => Set(ref _isCharging, value); }
    public bool HasBattery { get => _hasBattery; private set => Set(ref _hasBattery, value); }
    public string BatteryDisplayText { get => _batteryDisplayText; private set => Set(ref _batteryDisplayText, value); }
    /// <summary>
    /// Computed on read and never stored. ApplyPower, ApplySensors and the buds handler each raise
    /// it after changing one of its inputs. It is true when at least one status source has
    /// something to show.
    /// </summary>
    public bool HasIdleStatus => HasBattery || MicInUse || CameraInUse || CapsLockOn || _s.Buds.HasBattery;
    public string PowerStateText { get => _powerStateText; private set => Set(ref _powerStateText, value); }
    public string BatteryTimeText { get => _batteryTimeText; private set => Set(ref _batteryTimeText, value); }

    private void ApplyPower()
    {
        BatteryPercent = _s.Power.Percent;
        IsCharging = _s.Power.IsCharging;
        HasBattery = _s.Power.HasBattery;
        BatteryDisplayText = HasBattery ? $"{BatteryPercent}%" : "AC"; // desktops have no battery — show AC
        PowerStateText = _s.Power.StateText;
        BatteryTimeText = _s.Power.TimeText;
        OnPropertyChanged(nameof(HasIdleStatus));
    }

    // ===== System monitor =====

    public double CpuPercent { get => _cpuPercent; private set => Set(ref _cpuPercent, value); }
    public double[] CpuSamples { get => _cpuSamples; private set => Set(ref _cpuSamples, value); }
    public double RamPercent { get => _ramPercent; private set => Set(ref _ramPercent, value); }
    public string RamUsedText { get => _ramUsedText; private set => Set(ref _ramUsedText, value); }
    public double[] RamSamples { get => _ramSamples; private set => Set(ref _ramSamples, value); }
    public string NetDownText { get => _netDownText; private set => Set(ref _netDownText, value); }
    public string NetUpText { get => _netUpText; private set => Set(ref _netUpText, value); }
    public double[] NetSamples { get => _netSamples; private set => Set(ref _netSamples, value); }
    public string DiskText { get => _diskText; private set => Set(ref _diskText, value); }
    public string AdapterText { get => _adapterText; private set => Set(ref _adapterText, value); }

    private void ApplyMonitor()
    {
        CpuPercent = _s.Monitor.CpuPercent;
        CpuSamples = _s.Monitor.CpuSamples;
        RamPercent = _s.Monitor.RamPercent;
        RamUsedText = _s.Monitor.RamUsedText;
        RamSamples = _s.Monitor.RamSamples;
        // Raw byte rates are formatted here, e.g. 1,572,864 B/s shows as 1.5 MB/s.
        NetDownText = FormatSpeed(_s.Monitor.DownBytesPerSecond);
        NetUpText = FormatSpeed(_s.Monitor.UpBytesPerSecond);
        NetSamples = _s.Monitor.NetSamples;
        DiskText = _s.Monitor.DiskText;
        AdapterText = _s.Monitor.AdapterText;
        // Uptime is updated on each monitor event as well as by the one-second clock tick.
        UptimeText = FormatUptime(_s.Monitor.Uptime);
    }

    // ===== Sensors =====

    public bool MicInUse { get => _micInUse; private set => Set(ref _micInUse, value); }
    public bool CameraInUse { get => _cameraInUse; private set => Set(ref _cameraInUse, value); }
    public bool CapsLockOn { get => _capsLockOn; private set => Set(ref _capsLockOn, value); }
    public string MicStatusText { get => _micStatusText; private set => Set(ref _micStatusText, value); }
    public string CameraStatusText { get => _cameraStatusText; private set => Set(ref _cameraStatusText, value); }
    public string CapsStatusText { get => _capsStatusText; private set => Set(ref _capsStatusText, value); }

    private void ApplySensors()
    {
        MicInUse = _s.Sensors.MicrophoneInUse;
        CameraInUse = _s.Sensors.CameraInUse;
        CapsLockOn = _s.Sensors.CapsLockOn;
        // Status texts follow the three flags just set, so each flag and its text always change
        // together.
        MicStatusText = MicInUse ? "麦克风使用中" : "麦克风空闲";
        CameraStatusText = CameraInUse ? "摄像头使用中" : "摄像头空闲";
        CapsStatusText = CapsLockOn ? "大写锁定开启" : "大写锁定关闭";
        OnPropertyChanged(nameof(HasIdleStatus));
    }

    // ===== Clipboard & shelf lists =====

    public ObservableCollection<ClipboardItem> ClipboardItems => _s.Clipboard.Items;
    /// <summary>
    /// Derived from the service's live collection, so the view sees new values only when
    /// OnClipboardChanged raises them.
    /// </summary>
    public bool HasClipboard => ClipboardItems.Count > 0;
    public string ClipboardCountText => ClipboardItems.Count == 0 ? "暂无记录" : $"{ClipboardItems.Count} 条记录";
    /// <summary>
    /// Depends on the RecordClipboard setting, so it is raised from that setter rather than from
    /// collection changes.
    /// </summary>
    public string ClipboardToggleText => RecordClipboard ? "暂停记录" : "继续记录";

    private void OnClipboardChanged()
    {
        OnPropertyChanged(nameof(HasClipboard));
        OnPropertyChanged(nameof(ClipboardCountText));
    }

    public ObservableCollection<ShelfItem> ShelfItems => _s.Shelf.Items;
    public bool HasShelf => ShelfItems.Count > 0;
    /// <summary>
    /// Switches to the empty-shelf wording at zero; three files give "3 个文件".
    /// </summary>
    public string ShelfCountText => ShelfItems.Count == 0 ? "文件架是空的" : $"{ShelfItems.Count} 个文件";

    private void OnShelfChanged()
    {
        OnPropertyChanged(nameof(HasShelf));
        OnPropertyChanged(nameof(ShelfCountText));
    }

    // ===== Timers =====

    public string CountdownText { get => _countdownText; private set => Set(ref _countdownText, value); }
    public double CountdownProgress { get => _countdownProgress; private set => Set(ref _countdownProgress, value); }
    public string CountdownLabel { get => _countdownLabel; private set => Set(ref _countdownLabel, value); }
    public string CountdownStatusText { get => _countdownStatusText; private set => Set(ref _countdownStatusText, value); }
    public string CountdownButtonText { get => _countdownButtonText; private set => Set(ref _countdownButtonText, value); }
    public bool CountdownActive { get => _countdownActive; private set => Set(ref _countdownActive, value); }
    public bool CountdownPaused { get => _countdownPaused; private set => Set(ref _countdownPaused, value); }
    public string StopwatchText { get => _stopwatchText; private set => Set(ref _stopwatchText, value); }
    public string StopwatchButtonText { get => _stopwatchButtonText; private set => Set(ref _stopwatchButtonText, value); }
    public bool StopwatchRunning { get => _stopwatchRunning; private set => Set(ref _stopwatchRunning, value); }

    /// <summary>
    /// Copies the timer service state and derives the countdown and stopwatch labels from it. An
    /// inactive countdown shows the finished status only when a total was set, and the ready status
    /// otherwise. The stopwatch button reads pause while running, continue when stopped with time
    /// on it, and start at zero.
    /// </summary>
    private void ApplyTimers()
    {
        var t = _s.Timers;
        CountdownActive = t.CountdownActive;
        CountdownPaused = t.CountdownPaused;
        CountdownLabel = t.CountdownLabel;
        CountdownProgress = t.CountdownProgress;
        CountdownText = FormatTimer(t.CountdownRemaining);
        if (t.CountdownActive)
        {
            CountdownStatusText = t.CountdownPaused ? "已暂停" : "进行中";
            CountdownButtonText = t.CountdownPaused ? "继续" : "暂停";
        }
        else
        {
            // CountdownTotal tells a finished countdown from one never started, since both are
            // inactive.
            CountdownStatusText = t.CountdownTotal > TimeSpan.Zero ? "已结束" : "准备就绪";
            CountdownButtonText = "开始";
        }
        StopwatchRunning = t.StopwatchRunning;
        StopwatchText = FormatStopwatch(t.StopwatchElapsed);
        // E.g. stopped at 12.3 s elapsed the button offers continue; once elapsed is zero it
        // offers start.
        StopwatchButtonText = t.StopwatchRunning ? "暂停" : t.StopwatchElapsed > TimeSpan.Zero ? "继续" : "开始";
    }

    // ===== Notifications (island feed) =====

    public ObservableCollection<IslandAlert> Alerts { get; } = new();

    /// <summary>
    /// UnreadVisibility is derived from the count, so it is raised here only when Set reports that
    /// the count changed.
    /// </summary>
    public int UnreadCount { get => _unreadCount; private set { if (Set(ref _unreadCount, value)) OnPropertyChanged(nameof(UnreadVisibility)); } }
    public Visibility UnreadVisibility => UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    public bool HasAlerts => Alerts.Count > 0;
    public string AlertCountText => Alerts.Count == 0 ? "暂无通知" : $"{Alerts.Count} 条通知";

    /// <summary>
    /// Inserts at the top and trims the tail to at most 30 alerts, so a 31st alert drops the oldest
    /// one. Each insert and removal raises CollectionChanged, which recounts unread alerts through
    /// UpdateAlertMeta.
    /// </summary>
    public void AddAlert(IslandAlert alert)
    {
        Alerts.Insert(0, alert); // newest first
        while (Alerts.Count > 30) Alerts.RemoveAt(Alerts.Count - 1);
    }

    public void RemoveAlert(IslandAlert alert)
    {
        // The recount gives the same result however often it runs, so running it both here and
        // from the CollectionChanged handler yields consistent counts.
        Alerts.Remove(alert);
        UpdateAlertMeta();
    }

    /// <summary>
    /// Clear raises a reset CollectionChanged, so the unread count drops to 0 through the
    /// constructor's handler.
    /// </summary>
    public void ClearAlerts() => Alerts.Clear();

    /// <summary>
    /// Changing IsRead on an item raises no CollectionChanged, so the unread count must be
    /// recomputed explicitly after marking.
    /// </summary>
    public void MarkAllRead()
    {
        foreach (var alert in Alerts) alert.IsRead = true;
        UpdateAlertMeta();
    }

    public void MarkAlertRead(IslandAlert alert)
    {
        // Skips an alert that is already read, so repeated clicks cause no recount or
        // notification.
        if (alert.IsRead) return;
        alert.IsRead = true;
        UpdateAlertMeta();
    }

    private void UpdateAlertMeta()
    {
        // Recounted from scratch over at most 30 items rather than tracked incrementally, so it
        // always matches the actual flags.
        UnreadCount = Alerts.Count(a => !a.IsRead);
        OnPropertyChanged(nameof(HasAlerts));
        OnPropertyChanged(nameof(AlertCountText));
    }

    // ===== Settings =====

    public bool StartWithWindows
    {
        get => _s.Settings.Current.StartWithWindows;
        set
        {
            // Every settings setter follows this shape. It returns early on an unchanged value, so
            // a binding echoing the same value saves nothing. It then writes the setting, applies
            // it, saves and notifies. Here the startup registration changes before the save.
            if (_s.Settings.Current.StartWithWindows == value) return;
            _s.Settings.Current.StartWithWindows = value;
            _s.Startup.SetEnabled(value);
            _s.Settings.Save();
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    public bool AlwaysOnTop
    {
        get => _s.Settings.Current.AlwaysOnTop;
        set
        {
            if (_s.Settings.Current.AlwaysOnTop == value) return;
            _s.Settings.Current.AlwaysOnTop = value;
            _s.Settings.Save();
            // App.Island can be null, in which case only the saved setting changes.
            App.Island?.ApplyTopmost(value);
            OnPropertyChanged(nameof(AlwaysOnTop));
        }
    }

    public bool HideInFullscreen
    {
        get => _s.Settings.Current.HideInFullscreen;
        set
        {
            if (_s.Settings.Current.HideInFullscreen == value) return;
            _s.Settings.Current.HideInFullscreen = value;
            _s.Settings.Save();
            App.Island?.ApplyFullscreenSetting();
            OnPropertyChanged(nameof(HideInFullscreen));
        }
    }

    public bool RecordClipboard
    {
        get => _s.Settings.Current.RecordClipboard;
        set
        {
            if (_s.Settings.Current.RecordClipboard == value) return;
            _s.Settings.Current.RecordClipboard = value;
            // The clipboard service is switched together with the setting, and ClipboardToggleText
            // is raised too because its wording follows this flag.
            _s.Clipboard.Enabled = value;
            _s.Settings.Save();
            OnPropertyChanged(nameof(RecordClipboard));
            OnPropertyChanged(nameof(ClipboardToggleText));
        }
    }

    public bool PlaySound
    {
        get => _s.Settings.Current.PlaySound;
        set
        {
            if (_s.Settings.Current.PlaySound == value) return;
            _s.Settings.Current.PlaySound = value;
            _s.Settings.Save();
            OnPropertyChanged(nameof(PlaySound));
        }
    }

    public bool ShowSystemNotifications
    {
        get => _s.Settings.Current.ShowSystemNotifications;
        set
        {
            if (_s.Settings.Current.ShowSystemNotifications == value) return;
            _s.Settings.Current.ShowSystemNotifications = value;
            // The notification service is switched before saving, so it changes behaviour in the
            // same call.
            _s.SystemNotifications.Enabled = value;
            _s.Settings.Save();
            OnPropertyChanged(nameof(ShowSystemNotifications));
        }
    }

    public bool AutoCheckUpdates
    {
        get => _s.Settings.Current.AutoCheckUpdates;
        set
        {
            if (_s.Settings.Current.AutoCheckUpdates == value) return;
            _s.Settings.Current.AutoCheckUpdates = value;
            _s.Settings.Save();
            _s.Update.ApplyAutoCheckSetting();
            OnPropertyChanged(nameof(AutoCheckUpdates));
        }
    }

    public bool EdgeAutoHide
    {
        get => _s.Settings.Current.EdgeAutoHide;
        set
        {
            if (_s.Settings.Current.EdgeAutoHide == value) return;
            _s.Settings.Current.EdgeAutoHide = value;
            // Edge auto-hide and smart window avoidance exclude each other. Turning one on clears
            // the other, and both properties are raised so both toggles refresh. Turning one off
            // leaves the other off.
            if (value) _s.Settings.Current.SmartAvoidWindows = false;
            _s.Settings.Save();
            OnPropertyChanged(nameof(EdgeAutoHide));
            OnPropertyChanged(nameof(SmartAvoidWindows));
            // The window reapplies its visibility mode only after both flags are final and saved.
            App.Island?.ApplyVisibilityMode();
        }
    }

    public bool SmartAvoidWindows
    {
        get => _s.Settings.Current.SmartAvoidWindows;
        set
        {
            if (_s.Settings.Current.SmartAvoidWindows == value) return;
            _s.Settings.Current.SmartAvoidWindows = value;
            // Mirrors the rule in EdgeAutoHide: enabling this while auto-hide is on ends with
            // auto-hide false.
            if (value) _s.Settings.Current.EdgeAutoHide = false;
            _s.Settings.Save();
            OnPropertyChanged(nameof(SmartAvoidWindows));
            OnPropertyChanged(nameof(EdgeAutoHide));
            App.Island?.ApplyVisibilityMode();
        }
    }

    public bool ShowAppSwitches
    {
        get => _s.Settings.Current.ShowAppSwitches;
        set
        {
            if (_s.Settings.Current.ShowAppSwitches == value) return;
            _s.Settings.Current.ShowAppSwitches = value;
            _s.Settings.Save();
            OnPropertyChanged(nameof(ShowAppSwitches));
        }
    }

    public bool AutoConnectBuds
    {
        get => _s.Settings.Current.AutoConnectBuds;
        set
        {
            if (_s.Settings.Current.AutoConnectBuds == value) return;
            _s.Settings.Current.AutoConnectBuds = value;
            _s.Settings.Save();
            OnPropertyChanged(nameof(AutoConnectBuds));
            // Turning it on should try right away, not wait for the next scan tick.
            if (value) _s.Buds.AutoConnectPreferredAsync(false);
        }
    }

    public BudsService Buds => _s.Buds;

    // ===== UI font size (three-mode) =====

    private void SetUiFontSizeMode(int mode)
    {
        // Shared backing for the three font-size options. Clamps the mode to 0..2, so 5 becomes 2,
        // then saves and applies it through UiFontSize. It raises all three flags so the
        // previously checked option unchecks.
        mode = Math.Clamp(mode, 0, 2);
        if (_s.Settings.Current.UiFontSizeMode == mode) return;
        _s.Settings.Current.UiFontSizeMode = mode;
        _s.Settings.Save();
        UiFontSize.ApplyMode(mode);
        OnPropertyChanged(nameof(UiFontSizeSmall));
        OnPropertyChanged(nameof(UiFontSizeMedium));
        OnPropertyChanged(nameof(UiFontSizeLarge));
    }

    public bool UiFontSizeSmall
    {
        get => _s.Settings.Current.UiFontSizeMode == 0;
        // A false value is ignored because a radio group unchecks the old option as the new one is
        // checked, and there is no mode meaning none selected.
        set { if (value) SetUiFontSizeMode(0); }
    }

    public bool UiFontSizeMedium
    {
        get => _s.Settings.Current.UiFontSizeMode == 1;
        set { if (value) SetUiFontSizeMode(1); }
    }

    public bool UiFontSizeLarge
    {
        get => _s.Settings.Current.UiFontSizeMode == 2;
        set { if (value) SetUiFontSizeMode(2); }
    }

    // ===== Usage =====

    public UsageService Usage => _s.Usage;
    public ReminderService Reminders => _s.Reminders;

    public bool UsageEnabled
    {
        get => _s.Settings.Current.UsageEnabled;
        set
        {
            if (_s.Settings.Current.UsageEnabled == value) return;
            _s.Settings.Current.UsageEnabled = value;
            _s.Settings.Save();
            // The usage service is notified after every usage setting change, here and in the
            // three helpers below.
            _s.Usage.OnSettingsChanged();
            OnPropertyChanged(nameof(UsageEnabled));
        }
    }

    private void SetUsageIslandMode(UsageIslandMode mode)
    {
        // Uses the same radio pattern as the font size: one enum setting behind three bool
        // properties, with all three raised and the island chip reapplied.
        if (_s.Settings.Current.UsageIslandMode == mode) return;
        _s.Settings.Current.UsageIslandMode = mode;
        _s.Settings.Save();
        _s.Usage.OnSettingsChanged();
        OnPropertyChanged(nameof(UsageIslandAlertsOnly));
        OnPropertyChanged(nameof(UsageIslandAlways));
        OnPropertyChanged(nameof(UsageIslandOff));
        App.Island?.ApplyUsageChipSetting();
    }

    public bool UsageIslandAlertsOnly
    {
        get => _s.Settings.Current.UsageIslandMode == UsageIslandMode.AlertsOnly;
        set { if (value) SetUsageIslandMode(UsageIslandMode.AlertsOnly); }
    }

    public bool UsageIslandAlways
    {
        get => _s.Settings.Current.UsageIslandMode == UsageIslandMode.Always;
        set { if (value) SetUsageIslandMode(UsageIslandMode.Always); }
    }

    public bool UsageIslandOff
    {
        get => _s.Settings.Current.UsageIslandMode == UsageIslandMode.Off;
        set { if (value) SetUsageIslandMode(UsageIslandMode.Off); }
    }

    private void SetUsageWarn(int percent)
    {
        // Clamped to 50..99 although the options offer only 70, 80, 90 and 95; a stored 100
        // becomes 99, and then no option shows as checked.
        percent = Math.Clamp(percent, 50, 99);
        if (_s.Settings.Current.UsageWarnPercent == percent) return;
        _s.Settings.Current.UsageWarnPercent = percent;
        _s.Settings.Save();
        _s.Usage.OnSettingsChanged();
        OnPropertyChanged(nameof(UsageWarn70));
        OnPropertyChanged(nameof(UsageWarn80));
        OnPropertyChanged(nameof(UsageWarn90));
        OnPropertyChanged(nameof(UsageWarn95));
    }

    /// <summary>
    /// Each option is checked only on an exact match, so a stored value outside 70, 80, 90 and 95
    /// checks none of them.
    /// </summary>
    public bool UsageWarn70 { get => _s.Settings.Current.UsageWarnPercent == 70; set { if (value) SetUsageWarn(70); } }
    public bool UsageWarn80 { get => _s.Settings.Current.UsageWarnPercent == 80; set { if (value) SetUsageWarn(80); } }
    public bool UsageWarn90 { get => _s.Settings.Current.UsageWarnPercent == 90; set { if (value) SetUsageWarn(90); } }
    public bool UsageWarn95 { get => _s.Settings.Current.UsageWarnPercent == 95; set { if (value) SetUsageWarn(95); } }

    private void SetUsageRefresh(int minutes)
    {
        // Clamped to 1..60 minutes; a value such as 30 is kept but matches none of the five
        // options below.
        minutes = Math.Clamp(minutes, 1, 60);
        if (_s.Settings.Current.UsageRefreshMinutes == minutes) return;
        _s.Settings.Current.UsageRefreshMinutes = minutes;
        _s.Settings.Save();
        _s.Usage.OnSettingsChanged();
        OnPropertyChanged(nameof(UsageRefresh1));
        OnPropertyChanged(nameof(UsageRefresh2));
        OnPropertyChanged(nameof(UsageRefresh5));
        OnPropertyChanged(nameof(UsageRefresh10));
        OnPropertyChanged(nameof(UsageRefresh15));
    }

    public bool UsageRefresh1 { get => _s.Settings.Current.UsageRefreshMinutes == 1; set { if (value) SetUsageRefresh(1); } }
    public bool UsageRefresh2 { get => _s.Settings.Current.UsageRefreshMinutes == 2; set { if (value) SetUsageRefresh(2); } }
    public bool UsageRefresh5 { get => _s.Settings.Current.UsageRefreshMinutes == 5; set { if (value) SetUsageRefresh(5); } }
    public bool UsageRefresh10 { get => _s.Settings.Current.UsageRefreshMinutes == 10; set { if (value) SetUsageRefresh(10); } }
    public bool UsageRefresh15 { get => _s.Settings.Current.UsageRefreshMinutes == 15; set { if (value) SetUsageRefresh(15); } }

    public string PipeNameText => NotificationPipeServer.PipePath;
    public string VersionText => typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    // ===== Formatting =====

    public static string FormatTime(TimeSpan time)
    {
        // Negative times become 0. Under an hour it shows m:ss with unpadded minutes, e.g. 125 s
        // gives 2:05. From one hour on it shows total hours, e.g. 3725 s gives 1:02:05.
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes}:{time.Seconds:00}";
    }

    private static string FormatTimer(TimeSpan t)
    {
        // Like FormatTime, but minutes are padded to two digits below an hour, so 125 s gives
        // 02:05.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    private static string FormatStopwatch(TimeSpan t)
    {
        // Adds tenths of a second by integer division of the milliseconds, which truncates: 65.37
        // s gives 01:05.3, and 3723.99 s gives 1:02:03.9.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}"
            : $"{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}";
    }

    private static string FormatUptime(TimeSpan t)
    {
        // Picks the largest unit and shows it with the next one: 27 hours gives 1 天 3 小时, and 90
        // minutes gives 1 小时 30 分.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} 天 {t.Hours} 小时";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} 小时 {t.Minutes} 分";
        // Below an hour only whole minutes show, with a floor of 1, so an uptime of 30 seconds
        // still reads 1 分钟.
        return $"{Math.Max(1, t.Minutes)} 分钟";
    }

    private static string FormatSpeed(double bytesPerSecond)
    {
        // Uses binary steps of 1024: 1,572,864 B/s gives 1.5 MB/s, 2,048 gives 2 KB/s and 512
        // gives 512 B/s. The KB step shows no decimals.
        if (bytesPerSecond >= 1024 * 1024) return $"{bytesPerSecond / 1024 / 1024:0.0} MB/s";
        if (bytesPerSecond >= 1024) return $"{bytesPerSecond / 1024:0} KB/s";
        return $"{bytesPerSecond:0} B/s";
    }

    private void OnAudioChanged(float volume, bool muted) => ApplyAudio();
    private void OnBudsChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(HasIdleStatus));
    private void OnBrightnessChanged(int percent) => ApplyBrightness();
    private void OnClipboardItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnClipboardChanged();
    private void OnShelfItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnShelfChanged();

    public void Dispose()
    {
        // Stops both timers first, so no tick runs TickClock or TickPosition after disposal, then
        // detaches the method-group handlers from the services.
        _clockTimer.Stop();
        _positionTimer.Stop();
        _s.Media.Updated -= ApplyMedia;
        _s.Audio.PeakChanged -= ApplyAudioPeak;
        _s.AudioSpectrum.SpectrumChanged -= ApplyAudioSpectrum;
        _s.Power.Updated -= ApplyPower;
        _s.Monitor.Updated -= ApplyMonitor;
        _s.Sensors.Changed -= ApplySensors;
        _s.Timers.Updated -= ApplyTimers;
        _s.Audio.Changed -= OnAudioChanged;
        _s.Audio.DevicesChanged -= RefreshOutputDevices;
        _s.Buds.PropertyChanged -= OnBudsChanged;
        _s.Brightness.Changed -= OnBrightnessChanged;
        _s.Clipboard.Items.CollectionChanged -= OnClipboardItemsChanged;
        _s.Shelf.Items.CollectionChanged -= OnShelfItemsChanged;
    }
}
