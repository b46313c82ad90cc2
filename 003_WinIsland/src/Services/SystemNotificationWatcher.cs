/*
 * Watches the Windows notification centre for new toast notifications and raises Received once for
 * each new, non-duplicate toast, carrying its app name, text and icon. Start begins a 1.5-second
 * poll and runs InitializeAsync. That method asks for listener access, hooks the change event and
 * marks every toast already present as seen without reporting it. Both the change event and the
 * poll lead into RefreshAsync, which a busy flag limits to one run at a time. New toasts go
 * through ProcessAsync, which drops the app's own toasts, toasts with no text and repeats, then
 * attaches a cached, transparent-trimmed logo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;
using WinIsland.Models;

namespace WinIsland.Services;

/// <summary>
/// 通过 WinRT UserNotificationListener 读取 Windows 通知中心条目（与微信等应用同一来源，
/// 可见系统「允许通知/横幅」但所有应用默认关闭「在通知中心显示」的情况）。
/// </summary>
public sealed class SystemNotificationWatcher : IDisposable
{
    private readonly DispatcherTimer _poll = new()
    {
        // NotificationChanged 事件负责即时捕获变化，1.5s 轮询作为兜底。
        Interval = TimeSpan.FromMilliseconds(1500)
    };
    /// <summary>
    /// Keys of toasts already handled, built from id and creation time; nothing in this class
    /// removes entries, so a toast is never reported twice.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Logos keyed case-insensitively by AppUserModelId or, failing that, app name; a null entry
    /// records a missing or failed logo so it is not fetched again.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _iconCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last time each app/title/body combination was reported, so the same content arriving again
    /// within 8 seconds is dropped even under a new id.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.Ordinal);

    private UserNotificationListener? _listener;
    private bool _started;
    private bool _ready;
    /// <summary>
    /// Set while RefreshAsync runs; a change event or poll tick arriving meanwhile returns at once,
    /// and anything it would have found is picked up by a later tick.
    /// </summary>
    private bool _busy;
    private bool _enabled = true;

    /// <summary>
    /// While false, new toasts are still marked seen but not reported, so enabling it again does
    /// not replay what arrived in between.
    /// </summary>
    public bool Enabled { get => _enabled; set => _enabled = value; }
    public event Action<SystemNotificationInfo>? Received;

    public void Start()
    {
        if (_started) return;
        _started = true;
        // The poll starts before access is granted; its ticks return early until _ready is set,
        // and RefreshAsync catches its own exceptions, so the discarded task is never left
        // faulted.
        _poll.Tick += (_, _) => _ = RefreshAsync();
        _poll.Start();
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            _listener = UserNotificationListener.Current;
            var status = await _listener.RequestAccessAsync();
            Trace($"access: {status}");
            // Any status other than Allowed leaves _ready false, so the poll keeps ticking but
            // never reads notifications.
            if (!string.Equals(status.ToString(), "Allowed", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A failed subscription is ignored because the poll still picks up changes.
            try { _listener.NotificationChanged += OnNotificationChanged; } catch { }
            // 基线采集：把已经在通知中心的通知视作"旧"，避免启动时把整屏历史重放出来。
            await RefreshAsync(baseline: true);
            // Set only after the baseline pass, so no reporting refresh can run before the
            // existing history is marked seen.
            _ready = true;
        }
        catch (Exception ex)
        {
            Trace($"initialize failed: {ex.Message}");
        }
    }

    private void OnNotificationChanged(UserNotificationListener sender, UserNotificationChangedEventArgs args)
    {
        // The event may arrive off the UI thread; the refresh is moved onto the dispatcher so the
        // collections and flags are only touched there.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess()) _ = RefreshAsync();
        else dispatcher.BeginInvoke(new Action(() => _ = RefreshAsync()));
    }

    private async Task RefreshAsync(bool baseline = false)
    {
        // Baseline runs skip the _ready check because they happen before it is set.
        if (!_started || _busy || _listener == null || (!baseline && !_ready)) return;
        _busy = true;
        try
        {
            var notifications = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
            // Oldest first, so Received fires in the order the toasts were created.
            foreach (var n in notifications.OrderBy(n => n.CreationTime))
            {
                // Id plus creation ticks, so an id that reappears with a new creation time counts
                // as a new toast.
                var key = $"{n.Id}:{n.CreationTime.UtcTicks}";
                if (!_seen.Add(key)) continue;
                // The key is added before this check, so toasts skipped during baseline or while
                // disabled are never reported later.
                if (baseline || !_enabled) continue;
                await ProcessAsync(n);
            }
            CleanupRecent();
        }
        catch (Exception ex)
        {
            Trace($"refresh failed: {ex.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ProcessAsync(UserNotification notification)
    {
        var appInfo = notification.AppInfo;
        var appName = appInfo?.DisplayInfo?.DisplayName?.Trim();
        if (string.IsNullOrWhiteSpace(appName)) appName = "Windows 通知";

        // 不要把 WinIsland 自己的 Toast 又捕获进灵动岛（避免递归）
        if (appName.Contains("WinIsland", StringComparison.OrdinalIgnoreCase)) return;

        var texts = new List<string>();
        try
        {
            // Only the first binding with any non-blank text is used; text elements "Meeting",
            // "Room 4", "now" become title "Meeting" and body "Room 4 now".
            foreach (var binding in notification.Notification.Visual.Bindings)
            {
                foreach (var text in binding.GetTextElements())
                {
                    var value = text.Text?.Trim();
                    if (!string.IsNullOrWhiteSpace(value)) texts.Add(value!);
                }
                if (texts.Count > 0) break;
            }
        }
        catch { }
        // A toast whose visual cannot be read or has no text is dropped, and since its key is
        // already seen it is not tried again.
        if (texts.Count == 0) return;

        var title = texts[0];
        var body = texts.Count > 1 ? string.Join(" ", texts.Skip(1)) : string.Empty;
        // Truncation happens before the dedupe key is built, so two toasts that differ only past
        // the limits count as the same content.
        if (title.Length > 120) title = title[..120];
        if (body.Length > 400) body = body[..400];

        // The unit separator between fields keeps different splits apart, so "ab"+"c" and "a"+"bc"
        // give different keys.
        var dedupeKey = $"{appName}\u001F{title}\u001F{body}";
        var now = DateTime.Now;
        // With the same content at t=0 s and t=5 s, the second is dropped; at t=9 s it passes and
        // becomes the new reference time.
        if (_recent.TryGetValue(dedupeKey, out var last) && (now - last).TotalSeconds < 8) return;
        // Only reported toasts refresh the timestamp, so a stream of drops cannot keep extending
        // the window.
        _recent[dedupeKey] = now;

        var iconKey = appInfo?.AppUserModelId;
        if (string.IsNullOrWhiteSpace(iconKey)) iconKey = appName;
        var icon = await GetIconAsync(appInfo, iconKey);

        var info = new SystemNotificationInfo
        {
            AppName = appName,
            Title = title,
            Body = body,
            Icon = icon,
            Time = notification.CreationTime
        };
        Trace($"notification from {appName}: {title} / {body}");
        Received?.Invoke(info);
    }

    private async Task<ImageSource?> GetIconAsync(AppInfo? appInfo, string cacheKey)
    {
        if (appInfo == null) return null;
        // A cached null also returns here, so apps without a usable logo are not retried.
        if (_iconCache.TryGetValue(cacheKey, out var cached)) return cached;
        try
        {
            var logo = appInfo.DisplayInfo?.GetLogo(new Windows.Foundation.Size(48, 48));
            if (logo == null)
            {
                _iconCache[cacheKey] = null;
                return null;
            }
            var bitmap = await ReadBitmapAsync(logo, 96);
            // Empty streams and those over the size cap are cached as null and never decoded.
            if (bitmap == null)
            {
                _iconCache[cacheKey] = null;
                return null;
            }
            // 裁掉四周透明留白，避免「头像/徽标太小」（例如钉钉的透明画布 + 居中小图标）。
            var trimmed = TrimTransparent(bitmap);
            _iconCache[cacheKey] = trimmed;
            return trimmed;
        }
        catch
        {
            // Any failure is cached as null, so a bad logo is not fetched again on every toast.
            _iconCache[cacheKey] = null;
            return null;
        }
    }

    /// <summary>
    /// Decodes an image stream into a frozen bitmap of the given width; empty streams and those
    /// over 8 MiB give null.
    /// </summary>
    internal static async Task<BitmapImage?> ReadBitmapAsync(Windows.Storage.Streams.IRandomAccessStreamReference reference, int decodeWidth)
    {
        using var stream = await reference.OpenReadAsync();
        if (stream.Size == 0 || stream.Size > 8_388_608) return null;
        var buffer = new byte[stream.Size];
        // The whole image is copied into a byte array so the bitmap decodes from memory,
        // independent of the WinRT stream that is disposed on return.
        using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(buffer);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the MemoryStream is not needed afterwards; Freeze
        // makes the bitmap usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so the height scales to keep the image's aspect ratio.
        bitmap.DecodePixelWidth = decodeWidth;
        bitmap.StreamSource = new MemoryStream(buffer);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>裁掉与通知无关的透明外框，让头像在小岛内看起来实际填充圆形槽位。</summary>
    private static BitmapSource TrimTransparent(BitmapSource source)
    {
        try
        {
            // Converting to Bgra32 puts alpha in byte 3 of every 4-byte pixel, which the scan
            // below relies on.
            var src = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight;
            // Images one pixel wide or high are returned unchanged.
            if (w <= 1 || h <= 1) return source;
            int stride = w * 4;
            var pixels = new byte[stride * h];
            src.CopyPixels(pixels, stride, 0);
            // The bounds start inverted and stay inverted only if no pixel passes the alpha test.
            int minX = w, minY = h, maxX = -1, maxY = -1;
            // 去掉极低 alpha（抗锯齿/压缩 artifact）的影响：alpha > 8 视作「实底」。
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // For a 96×96 logo whose solid pixels span x 20–75 and y 20–75, the bounds
                    // become 20..75, giving a 56×56 crop at (20, 20).
                    if (pixels[y * stride + x * 4 + 3] > 8)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            if (maxX < minX || maxY < minY) return source; // 全透明，无法裁
            int cw = maxX - minX + 1, ch = maxY - minY + 1;
            // If the solid area already reaches every edge, the original is returned and no crop
            // is made.
            if (cw == w && ch == h) return source;
            var cropped = new CroppedBitmap(src, new System.Windows.Int32Rect(minX, minY, cw, ch));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            // Any failure falls back to the untrimmed bitmap.
            return source;
        }
    }

    private void CleanupRecent()
    {
        // Pruning waits until 64 entries and then removes those older than 30 seconds; that is
        // well past the 8-second window, so pruning never changes a dedupe decision.
        if (_recent.Count < 64) return;
        var cutoff = DateTime.Now.AddSeconds(-30);
        foreach (var key in _recent.Where(pair => pair.Value < cutoff).Select(pair => pair.Key).ToList())
            _recent.Remove(key);
    }

    private static void Trace(string message)
    {
        // Tracing is on only when WINISLAND_DEBUG is "1"; lines go to debug.log under the roaming
        // AppData WinIsland folder, and write failures are ignored.
        if (Environment.GetEnvironmentVariable("WINISLAND_DEBUG") != "1") return;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinIsland");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] [notifications] {message}{Environment.NewLine}");
        }
        catch { }
    }

    public void Dispose()
    {
        // Clearing _started makes any refresh that starts after this return immediately.
        _started = false;
        _poll.Stop();
        if (_listener != null)
        {
            try { _listener.NotificationChanged -= OnNotificationChanged; } catch { }
            _listener = null;
        }
    }
}
