/*
 * Creates every background service in one place, then starts and stops them in a fixed order. The
 * constructor loads Settings first because the shelf, buds, usage, update and reminder services
 * are built from it. Start copies stored toggles into the clipboard and system notification
 * watchers before they run. Dispose works roughly in reverse start order, so a service stops
 * before the one it was built on.
 */
using WinIsland.Services.Usage;

namespace WinIsland.Services;

public sealed class ServiceHub : IDisposable
{
    public SettingsService Settings { get; }
    public StartupService Startup { get; }
    public AudioService Audio { get; }
    public AudioSpectrumService AudioSpectrum { get; }
    public BrightnessService Brightness { get; }
    public PowerService Power { get; }
    public SystemMonitor Monitor { get; }
    public ClipboardWatcher Clipboard { get; }
    public ShelfService Shelf { get; }
    public TimerService Timers { get; }
    public MediaService Media { get; }
    public BudsService Buds { get; }
    public MicCameraWatcher Sensors { get; }
    public ForegroundAppWatcher Apps { get; }
    public SystemNotificationWatcher SystemNotifications { get; }
    public NotificationPipeServer Pipes { get; }
    public UsageService Usage { get; }
    public ReminderService Reminders { get; }
    public UpdateService Update { get; }

    public ServiceHub()
    {
        Settings = new SettingsService();
        Settings.Load();
        Startup = new StartupService();
        // The saved flag is replaced by the state StartupService reports, so a change made outside
        // the app wins.
        Settings.Current.StartWithWindows = Startup.IsEnabled();
        Audio = new AudioService();
        // Built after Audio because it takes that instance.
        AudioSpectrum = new AudioSpectrumService(Audio);
        Brightness = new BrightnessService();
        Power = new PowerService();
        Monitor = new SystemMonitor();
        Clipboard = new ClipboardWatcher();
        Shelf = new ShelfService(Settings);
        Timers = new TimerService();
        Media = new MediaService();
        Buds = new BudsService(Settings);
        Sensors = new MicCameraWatcher();
        Apps = new ForegroundAppWatcher();
        SystemNotifications = new SystemNotificationWatcher();
        Pipes = new NotificationPipeServer();
        Usage = new UsageService(Settings);
        Reminders = new ReminderService(Settings.DataDirectory);
        Update = new UpdateService(Settings);
    }

    public void Start()
    {
        // The saved shelf is restored only when the hub starts, not when it is constructed.
        Shelf.Load();
        Clipboard.Enabled = Settings.Current.RecordClipboard;
        Audio.Start();
        AudioSpectrum.Start();
        Brightness.Start();
        Power.Start();
        Monitor.Start();
        Sensors.Start();
        Timers.Start();
        Apps.Start();
        // Set before Start so the watcher begins in the stored state.
        SystemNotifications.Enabled = Settings.Current.ShowSystemNotifications;
        SystemNotifications.Start();
        Pipes.Start();
        Media.StartAsync();
        Buds.Start();
        Usage.Start();
        Reminders.Start();
        Update.Start();
    }

    public void Dispose()
    {
        Update.Dispose();
        Reminders.Dispose();
        Usage.Dispose();
        Pipes.Dispose();
        Media.Dispose();
        Buds.Dispose();
        SystemNotifications.Dispose();
        Apps.Dispose();
        Sensors.Dispose();
        Timers.Dispose();
        Clipboard.Dispose();
        Monitor.Dispose();
        Power.Dispose();
        Brightness.Dispose();
        // AudioSpectrum is disposed before the Audio instance it was built on.
        AudioSpectrum.Dispose();
        Audio.Dispose();
    }
}
