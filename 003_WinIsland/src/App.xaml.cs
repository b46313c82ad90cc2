/*
 * Runs the overlay as a single instance per user session: startup turns the command-line arguments
 * into one JSON command, and a named mutex decides whether this process starts or hands that
 * command to the copy already running and quits. The first instance keeps the command in
 * PendingCommand, starts the ServiceHub, applies the font mode from its settings, shows the island
 * window and wires the tray events to it. Crashes from any thread or the dispatcher are appended
 * to a log file. OnExit disposes the tray, the services and then the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using WinIsland.Infrastructure;
using WinIsland.Services;

namespace WinIsland;

public partial class App : System.Windows.Application
{
    private const string MutexName = "Local\\WinIsland.SingleInstance";
    private Mutex? _mutex;
    private TrayService? _tray;

    public static ServiceHub Services { get; private set; } = null!;
    public static MainWindow Island { get; private set; } = null!;
    public static bool IsExiting { get; private set; }
    public static string? PendingCommand { get; set; }

    public App()
    {
        UiFontSize.Initialize();

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogCrash(args.ExceptionObject as Exception);

        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception);
            // Marking the exception handled keeps the app running after a UI-thread error; only
            // when no main window has been assigned yet does it quit with exit code 1.
            args.Handled = true;
            if (MainWindow is null)
                Shutdown(1);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var command = BuildCommand(e.Args);
        // Ownership is requested at creation, so createdNew is true only for the first process to
        // create this name.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            // With no recognised arguments a plain show request is sent instead. Services is never
            // created on this path, which is why OnExit reaches it through ?.
            NotificationPipeServer.TrySendCommand(command ?? "{\"action\":\"show\"}", 900);
            Shutdown();
            return;
        }

        // Stored statically before the window is built, so it can be read after startup.
        PendingCommand = command;

        Services = new ServiceHub();
        Services.Start();
        // Reads the hub's settings, so it must come after Services is created and before the
        // window is shown.
        UiFontSize.ApplyMode(Services.Settings.Current.UiFontSizeMode);

        Island = new MainWindow();
        MainWindow = Island;
        Island.Show();

        _tray = new TrayService();
        _tray.ToggleRequested += () => Island?.ToggleFromTray();
        _tray.SettingsRequested += () => Island?.ShowSettings();
        _tray.TestNotificationRequested += () => Island?.ShowTestNotification();
        _tray.ExitRequested += ExitApp;
    }

    public static void ExitApp()
    {
        // Set before Shutdown, so it is already true while shutdown runs.
        IsExiting = true;
        Current?.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        Services?.Dispose();
        // Disposed last, so the mutex name stays held until the tray and services have been
        // released.
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Runs inside the crash handlers, so any failure while writing the log is swallowed rather
    /// than thrown again.
    /// </summary>
    private static void LogCrash(Exception? exception)
    {
        if (exception is null) return;
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WinIsland");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:O}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches only the first argument, trimmed and lowercased. Unknown actions return null, so a
    /// first instance has nothing pending and a second one sends a show request.
    /// </summary>
    private static string? BuildCommand(string[] args)
    {
        if (args.Length == 0) return null;

        var action = args[0].Trim().ToLowerInvariant();
        switch (action)
        {
            case "--show" or "show":
                return """{"action":"show"}""";
            case "--pane" or "pane":
            {
                var pane = 0;
                // A missing or non-numeric index gives pane 0; "12" is clamped to 10.
                if (args.Length > 1 && int.TryParse(args[1], out var parsed))
                    pane = parsed;
                return JsonSerializer.Serialize(new { action = "show", pane = Math.Clamp(pane, 0, 10) });
            }
            case "--collapse" or "collapse":
                return """{"action":"collapse"}""";
            case "notify" or "--notify" or "-n":
            {
                // notify <标题> [正文] [来源]
                var title = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                    ? args[1] : "通知";
                var body = args.Length > 2 ? args[2] : string.Empty;
                var source = args.Length > 3 && !string.IsNullOrWhiteSpace(args[3])
                    ? args[3] : "命令行";
                return JsonSerializer.Serialize(new
                {
                    action = "notify",
                    title,
                    message = body,
                    app = source,
                    kind = "info",
                });
            }
            case "--timer" or "-t" or "timer":
            {
                // timer <时长，0.1–600> [标题]
                var minutes = 5.0;
                // A value that fails to parse falls back to 5; "1000" is clamped to 600.
                if (args.Length > 1 && !double.TryParse(args[1], out minutes))
                    minutes = 5.0;
                minutes = Math.Clamp(minutes, 0.1, 600.0);
                var label = args.Length > 2 && !string.IsNullOrWhiteSpace(args[2])
                    ? args[2] : "计时";
                return JsonSerializer.Serialize(new
                {
                    action = "timer",
                    minutes,
                    title = label,
                });
            }
            case "--shelf" or "shelf":
            {
                // shelf <文件路径...>
                var paths = args.Skip(1).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
                if (paths.Length == 0)
                    return """{"action":"shelf","files":[]}""";
                return JsonSerializer.Serialize(new { action = "shelf", files = paths });
            }
            case "--progress" or "progress":
            {
                // progress <0-1 或 0-100> [标题] [副标题] [秒数]
                var value = 0.0;
                if (args.Length > 1 && !double.TryParse(args[1], out value))
                    value = 0.0;
                // Values above 1 are read as percentages: "45" gives 0.45 and "150" gives 1.5,
                // which the clamp then cuts to 1. "1" itself counts as a full fraction.
                if (value > 1.0)
                    value /= 100.0;
                value = Math.Clamp(value, 0.0, 1.0);
                var title = args.Length > 2 && !string.IsNullOrWhiteSpace(args[2])
                    ? args[2] : "进度";
                var subtitle = args.Length > 3 ? args[3] : string.Empty;
                var autoDismiss = 5.0;
                // An unparsable value keeps the default of 5; "60" is later clamped to 30.
                if (args.Length > 4 && double.TryParse(args[4], out var dismiss))
                    autoDismiss = dismiss;
                return JsonSerializer.Serialize(new
                {
                    action = "progress",
                    title,
                    message = subtitle,
                    progress = value,
                    seconds = Math.Clamp(autoDismiss, 1.5, 30.0),
                });
            }
            default:
                return null;
        }
    }
}
