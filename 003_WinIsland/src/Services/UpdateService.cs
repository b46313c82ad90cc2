/*
 * Checks the release feed on a timer or on demand, records a newer version with its asset URL,
 * size and SHA-256 digest, and then downloads that asset into a per-user update folder. The
 * download ranks candidate sources with a short timed probe, streams from the best one into a
 * resumable .part file, and switches source when throughput drops. It then checks the product
 * name, version prefix and digest before renaming the file. Installing writes a PowerShell script
 * that waits for this process to exit, swaps the executable through a backup and restarts it. The
 * calls must run in order: CheckAsync sets Latest, DownloadAsync needs it and sets DownloadedPath,
 * and RestartAndInstall needs that path. The release feed address can be pointed elsewhere with the
 * WINISLAND_UPDATE_URL environment variable.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace WinIsland.Services;

/// <summary>Checks GitHub releases and safely swaps the running executable.</summary>
public sealed class UpdateService : IDisposable
{
    private const string DefaultReleaseApi = "https://api.github.com/repos/lanvenia/Winisland/releases/latest";
    private static string ReleaseApi => Environment.GetEnvironmentVariable("WINISLAND_UPDATE_URL") is { Length: > 0 } url ? url : DefaultReleaseApi;
    private const string ReleasePage = "https://github.com/lanvenia/Winisland/releases/latest";
    /// <summary>
    /// Used for every check after the first one, which runs 10 seconds after the timer starts.
    /// </summary>
    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(6);

    // Release tags intentionally use three numbers, but AssemblyVersion also
    // includes a fourth revision segment.
    private static readonly Version AssemblyVersion = typeof(UpdateService).Assembly.GetName().Version
        ?? new Version(1, 0, 0);
    public static Version CurrentVersion { get; } = new(
        AssemblyVersion.Major,
        AssemblyVersion.Minor,
        Math.Max(AssemblyVersion.Build, 0));

    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly SettingsService _settings;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Remembers the last version announced through UpdateAvailable, so repeated checks that find
    /// the same release raise the event only once.
    /// </summary>
    private string? _notifiedVersion;
    /// <summary>
    /// Kept apart from UpdateInfo; a non-null value both allows mirror sources in RankSourcesAsync
    /// and drives the hash check in DownloadAsync.
    /// </summary>
    private string? _latestDigest;

    // Each entry is a reverse proxy for GitHub release downloads. All of them
    // simply prefix the original github.com URL, so adding another proxy is a
    // one-line change. The direct GitHub link is always the last candidate,
    // and integrity is checked after the download.
    private static readonly (string Name, string Prefix)[] Mirrors =
    {
        ("ghproxy.net", "https://ghproxy.net/"),
        ("gh-proxy.com", "https://gh-proxy.com/"),
        ("ghfast.top", "https://ghfast.top/"),
        ("github.moeyy.xyz", "https://github.moeyy.xyz/")
    };

    private sealed record DownloadSource(string Name, string Url);

    public UpdateService(SettingsService settings)
    {
        _settings = settings;
        // The GitHub API rejects requests that have no User-Agent, and the Accept header asks for
        // its JSON media type.
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("WinIsland/" + CurrentVersionText);
        _client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    }

    public string CurrentVersionText => CurrentVersion.ToString();
    public UpdateState State { get; private set; } = UpdateState.Idle;
    public UpdateInfo? Latest { get; private set; }
    public double Progress { get; private set; }
    public string? Message { get; private set; }
    public DateTime? LastChecked { get; private set; }
    public string? DownloadedPath { get; private set; }

    /// <summary>Name of the source currently receiving the download data.</summary>
    public string? SourceText { get; private set; }
    public string PageUrl => !string.IsNullOrWhiteSpace(Latest?.PageUrl) ? Latest.PageUrl : ReleasePage;
    /// <summary>
    /// Available, Downloaded, UpToDate and Failed do not count as busy, so a new check may start
    /// from any of them.
    /// </summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;

    /// <summary>Raised whenever any user-visible update state changes.</summary>
    public event Action? StateChanged;

    /// <summary>Raised when a newer version is discovered by automatic checking.</summary>
    public event Action<UpdateInfo>? UpdateAvailable;

    public void Start()
    {
        // Repeated calls do nothing; the auto-check setting is applied only on the first call.
        if (_started || _disposed) return;
        _started = true;
        ApplyAutoCheckSetting();
    }

    /// <summary>
    /// Can be called again after the settings change: it always stops the timer, and it restarts it
    /// with a fresh 10-second first delay only when auto-checking is on.
    /// </summary>
    public void ApplyAutoCheckSetting()
    {
        if (_disposed) return;
        _timer.Stop();
        if (!_settings.Current.AutoCheckUpdates) return;
        _timer.Interval = TimeSpan.FromSeconds(10);
        // Removing the handler before adding it keeps exactly one subscription however often this
        // runs.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        _timer.Start();
    }

    /// <summary>
    /// The timer is rescheduled before the check, so the next check is due six hours later whatever
    /// this one returns; CheckAsync catches its own exceptions, so this async void handler does not
    /// throw.
    /// </summary>
    private async void OnTimerTick(object? sender, EventArgs e)
    {
        _timer.Stop();
        _timer.Interval = AutoCheckInterval;
        _timer.Start();
        await CheckAsync().ConfigureAwait(true);
    }

    public async Task CheckAsync()
    {
        // Returns at once while another check, a download or an install is running.
        if (_disposed || IsBusy) return;
        Message = null;
        SetState(UpdateState.Checking);
        try
        {
            // After ConfigureAwait(false) the rest may run on a pool thread, which is why every
            // notification goes through Post.
            using var response = await _client.GetAsync(ReleaseApi).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                SetState(UpdateState.Failed, $"检查失败：GitHub 返回 {(int)response.StatusCode}");
                return;
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = document.RootElement;
            var tag = root.TryGetProperty("tag_name", out var tagElement) ? tagElement.GetString() ?? "" : "";
            var pageUrl = root.TryGetProperty("html_url", out var pageElement) ? pageElement.GetString() ?? "" : "";
            // A missing or malformed tag gives null, and the code below then reports the state as
            // up to date.
            var latestVersion = ParseVersion(tag);
            LastChecked = DateTime.Now;
            var downloadUrl = string.Empty;
            string? digest = null;
            long size = 0;
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    var name = asset.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                    // Only the first asset named WinIsland.exe, compared without regard to case,
                    // supplies the URL, size and digest.
                    if (!string.Equals(name, "WinIsland.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    downloadUrl = asset.TryGetProperty("browser_download_url", out var urlElement)
                        ? urlElement.GetString() ?? "" : "";
                    // A size of 0 means unknown, and that turns off the size comparisons in
                    // probing and in download totals.
                    if (asset.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var value))
                        size = value;
                    // The digest stays null when the asset has none or it is not a 64-character
                    // sha256 value.
                    if (asset.TryGetProperty("digest", out var digestElement) &&
                        digestElement.ValueKind == JsonValueKind.String)
                        digest = ParseSha256Digest(digestElement.GetString());
                    break;
                }
            }
            // With CurrentVersion 1.2.3, a tag of v1.2.3 or v1.2.0 lands here and clears any
            // earlier result, while v1.2.4 goes on below.
            if (latestVersion is null || latestVersion <= CurrentVersion)
            {
                Latest = null;
                _latestDigest = null;
                DownloadedPath = null;
                SetState(UpdateState.UpToDate);
                return;
            }
            _latestDigest = digest;
            Latest = new UpdateInfo
            {
                Tag = tag,
                Version = latestVersion.ToString(),
                PageUrl = pageUrl,
                DownloadUrl = downloadUrl,
                Size = size
            };
            // Clears the path of a download from an earlier release so it cannot be installed by
            // mistake.
            DownloadedPath = null;
            SetState(UpdateState.Available);
            if (!string.Equals(_notifiedVersion, Latest.Version, StringComparison.OrdinalIgnoreCase))
            {
                _notifiedVersion = Latest.Version;
                // Copied to a local so the posted callback announces this result even if Latest
                // changes before the dispatcher runs it.
                var found = Latest;
                Post(() => UpdateAvailable?.Invoke(found));
            }
        }
        catch (Exception)
        {
            SetState(UpdateState.Failed, "检查失败，请确认网络可以访问 GitHub");
        }
    }

    public async Task<bool> DownloadAsync()
    {
        // A running download or check blocks this; it may start from Available, Downloaded or Failed.
        if (_disposed || State is UpdateState.Downloading or UpdateState.Checking) return false;
        // Snapshots are taken so that a check finishing mid-transfer cannot change the URL,
        // version or digest being verified.
        var info = Latest;
        var digest = _latestDigest;
        if (info is null)
        {
            SetState(UpdateState.Failed, "没有可下载的新版本，请先检查更新");
            return false;
        }
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            SetState(UpdateState.Failed, "此版本没有可下载的安装包，请打开发布页");
            return false;
        }
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WinIsland",
            "update");
        var file = Path.Combine(folder, "WinIsland-" + info.Version + ".exe");
        var partial = file + ".part";
        Progress = 0;
        SourceText = null;
        SetState(UpdateState.Downloading);
        try
        {
            Directory.CreateDirectory(folder);
            // Try the fastest reachable source first; if it stalls or fails,
            // move on to the next one and keep whatever bytes already arrived.
            var chosen = await DownloadFromBestSourceAsync(info, partial).ConfigureAwait(false);
            if (chosen is null)
            {
                // The .part file is kept on this path, so the next call can resume from its
                // length.
                SetState(UpdateState.Failed, "下载失败，请检查网络或稍后重试");
                return false;
            }
            if (!VerifyDownloadedFile(partial, info) || !MatchesDigest(partial, digest))
            {
                // A proxy may truncate or alter the payload; discard it and try
                // another source before giving up.
                TryDelete(partial);
                // The partial file was just deleted, so this second round ranks the sources again
                // and downloads from byte zero.
                chosen = await DownloadFromBestSourceAsync(info, partial).ConfigureAwait(false);
                if (chosen is null || !VerifyDownloadedFile(partial, info) || !MatchesDigest(partial, digest))
                {
                    TryDelete(partial);
                    SetState(UpdateState.Failed, "下载的文件校验失败，请重试");
                    return false;
                }
            }
            // File.Move does not overwrite, so an older copy with the same name is removed first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(partial, file);
            DownloadedPath = file;
            SourceText = chosen;
            Progress = 1;
            SetState(UpdateState.Downloaded);
            return true;
        }
        catch (Exception)
        {
            // Any exception outside the per-source loop, such as a failed rename, discards the
            // fragment.
            TryDelete(partial);
            SetState(UpdateState.Failed, "下载失败，请检查网络后重试");
            return false;
        }
    }

    /// <summary>Downloads from the first source that sustains a reasonable
    /// speed, falling back to the next one on stalls or errors. Progress from
    /// failed sources is reused so no bytes are repaid when a source succeeds.</summary>
    private async Task<string?> DownloadFromBestSourceAsync(UpdateInfo info, string partial)
    {
        // Sources are re-ranked on every call, so a second round may pick a different order.
        var candidates = await RankSourcesAsync(info).ConfigureAwait(false);
        foreach (var source in candidates)
        {
            try
            {
                // Set before each attempt so the UI shows the source being tried, not only the one
                // that finished.
                SourceText = source.Name;
                Post(() => StateChanged?.Invoke());
                // A false return or an exception moves on to the next source; the .part file
                // stays, and the next source resumes from its current length.
                if (await DownloadFromAsync(source, info, partial).ConfigureAwait(false))
                    return source.Name;
                // Source went too slow; reuse its partial bytes, try the next one.
            }
            catch
            {
                // Unreachable or reset mid-transfer, try the next source.
            }
        }
        // Null means every source was tried without a complete transfer.
        return null;
    }

    /// <summary>Measures each source's real payload throughput via a short
    /// GET (with a payload-size sanity check) and returns sources
    /// fastest-first. Measurement stops early once a source already sustains
    /// 3 MB/s within the first six seconds.</summary>
    private async Task<List<DownloadSource>> RankSourcesAsync(UpdateInfo info)
    {
        var candidates = new List<DownloadSource>();
        // Proxies are only used when the release publishes a digest that the
        // downloaded payload can be checked against.
        if (_latestDigest is not null)
        {
            foreach (var (name, prefix) in Mirrors)
                candidates.Add(new DownloadSource("加速 " + name, prefix + info.DownloadUrl));
        }
        // The direct link is appended last and is always present, so with no digest it is the only
        // candidate.
        candidates.Add(new DownloadSource("GitHub 官方", info.DownloadUrl));

        var ranked = new List<(DownloadSource Source, double Speed)>();
        var clock = Stopwatch.StartNew();
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var speed = await ProbeSourceAsync(candidate, info).ConfigureAwait(false);
            ranked.Add((candidate, speed));
            // The clock counts all probes together, so with 4,000,000 B/s measured at 2.5 s the
            // loop stops and the unprobed sources are added at speed 0 in their list order.
            if (speed >= 3_000_000 && clock.Elapsed <= TimeSpan.FromSeconds(6))
            {
                for (var rest = i + 1; rest < candidates.Count; rest++)
                    ranked.Add((candidates[rest], 0));
                break;
            }
        }
        // Descending speed; the sort is stable so the GitHub-direct default keeps
        // its position among sources that probed equally.
        return ranked.OrderByDescending(entry => entry.Speed).Select(entry => entry.Source).ToList();
    }

    /// <summary>Timed probe: GET the payload, validate status and
    /// Content-Length, then time up to two seconds or ~1.5 MB of real payload.
    /// Returns bytes per second, 0 on any failure.</summary>
    private async Task<double> ProbeSourceAsync(DownloadSource source, UpdateInfo info)
    {
        const int bufferSize = 64 * 1024;
        const long sampleCap = 1_500_000;
        var window = TimeSpan.FromSeconds(2);
        try
        {
            // The 4-second limit covers the headers and the reads, giving the 2-second sample
            // window some room around connection setup.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var response = await _client.GetAsync(
                source.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return 0;
            var length = response.Content.Headers.ContentLength ?? 0;
            // With a release size of 10,000,000 and a Content-Length of 9,990,000, the 10,000-byte
            // gap exceeds 4096 and the probe scores 0; if either length is unknown, this check is
            // skipped.
            if (info.Size > 0 && length > 0 && Math.Abs(length - info.Size) > 4096)
                return 0; // Truncated or differing payload.
            using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            var buffer = new byte[bufferSize];
            var clock = Stopwatch.StartNew();
            long received = 0;
            // For example, 1,536,000 bytes in 0.5 s stops at the byte cap and scores 3,072,000
            // B/s, just above the early-exit threshold in RankSourcesAsync.
            while (clock.Elapsed < window && received < sampleCap)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
                if (read <= 0) break;
                received += read;
            }
            // Up to bufferSize overshoot on the final read is accepted at the
            // sample thresholds; Math.Max guards against early-finish division by zero.
            return received / Math.Max(clock.Elapsed.TotalSeconds, 0.05);
        }
        catch
        {
            // A timeout surfaces as a cancellation exception and also scores 0.
            return 0;
        }
    }

    /// <summary>Downloads one source into the given partial file, resuming any
    /// existing fragment. Returns false only when the source's own connection
    /// went too slow, so the caller can switch sources.</summary>
    private async Task<bool> DownloadFromAsync(DownloadSource source, UpdateInfo info, string partial)
    {
        const int bufferSize = 81920;
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A fragment as long as the release, or longer, is treated as unusable: with a size of
        // 5,000,000 and a 5,000,000-byte file, the code requests the whole file again instead of a
        // range past its end.
        if (info.Size > 0 && existing >= info.Size)
            existing = 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, source.Url);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        long start;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // Resume only when the server starts at the exact requested offset;
            // anything else would corrupt the appended fragment, so fall through
            // and treat the source as failed instead.
            var rangeStart = response.Content.Headers.ContentRange?.From;
            // A 206 response without a Content-Range start is trusted to begin at the requested
            // offset.
            if (rangeStart.HasValue && rangeStart.Value != existing) return false;
            start = existing;
        }
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            start = 0; // Server ignored the range, restart the fragment.
            // Resetting existing makes the FileStream below use FileMode.Create, which truncates
            // the stale fragment.
            existing = 0;
        }
        else
        {
            return false;
        }
        // The total prefers the size from the release feed, then the Content-Range total, then
        // Content-Length, and is 0 when none is known.
        var total = info.Size > 0
            ? info.Size
            : response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength ?? 0;
        if (total > 0 && start > 0 && start >= total)
            return true; // Fragment already complete, nothing left to stream.
        var lastReport = -1d;
        var clock = Stopwatch.StartNew();
        // The fields below measure speed over successive windows of at least two seconds, counting
        // only bytes received in this call.
        var windowTime = TimeSpan.Zero;
        long windowBytes = 0;
        var slowChecks = 0;
        const int minUsefulSpeed = 40 * 1024; // 40 KB/s sustained over two seconds
        const int slowWindowsToAbort = 2;
        long received = start;
        // A resumed transfer starts its progress at the fraction already held: 3,000,000 of
        // 10,000,000 shows 0.3.
        ReportProgress(total <= 0 ? 0 : (double)received / total);
        using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // FileMode.Open keeps the existing bytes, and the Seek below makes new data append after
        // them.
        using var output = new FileStream(
            partial,
            existing > 0 ? FileMode.Open : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize,
            true);
        if (existing > 0)
            output.Seek(existing, SeekOrigin.Begin);
        var buffer = new byte[bufferSize];
        int read;
        var stallLimit = TimeSpan.FromSeconds(2 * slowWindowsToAbort);
        using var stall = new CancellationTokenSource();
        stall.CancelAfter(stallLimit);
        while ((read = await input.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            received += read;
            var elapsed = clock.Elapsed;
            // Example: a 2-second window carrying 60,000 bytes gives 30,000 B/s, below 40,960, so
            // slowChecks becomes 1; a second slow window in a row aborts, while any fast window
            // resets the count to 0.
            if (elapsed - windowTime >= TimeSpan.FromSeconds(2))
            {
                var speed = (received - start - windowBytes) / (elapsed - windowTime).TotalSeconds;
                windowTime = elapsed;
                windowBytes = received - start;
                slowChecks = speed < minUsefulSpeed ? slowChecks + 1 : 0;
                if (slowChecks >= slowWindowsToAbort)
                    return false; // Throttled; move to the next source with partial bytes kept.
            }
            // With an unknown total, progress stays at the value reported before the loop.
            if (total > 0)
                ReportProgress(Math.Clamp((double)received / total, 0, 1), ref lastReport);
            stall.CancelAfter(stallLimit);
        }
        // Ending short of the total, or past it, returns false, so the caller tries the next
        // source and keeps the bytes.
        return total <= 0 || received == total;
    }

    private void ReportProgress(double value, ref double lastReport)
    {
        // Reports only steps of at least 0.005, about 200 updates per download, but always reports
        // 1; the caller's starting value of -1 makes the first call report.
        if (value - lastReport < 0.005 && value < 1) return;
        lastReport = value;
        ReportProgress(value);
    }

    private void ReportProgress(double value)
    {
        // Progress is written on the calling thread, while only the event is marshalled.
        Progress = Math.Clamp(value, 0, 1);
        Post(() => StateChanged?.Invoke());
    }

    internal static bool VerifyDownloadedFile(string path, UpdateInfo info)
    {
        try
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            if (!string.Equals(version.ProductName, "WinIsland", StringComparison.OrdinalIgnoreCase))
                return false;
            var productVersion = version.ProductVersion ?? string.Empty;
            return string.IsNullOrEmpty(info.Version) ||
                productVersion.StartsWith(info.Version, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable file or missing version resource counts as a failed check.
            return false;
        }
    }

    /// <summary>
    /// A value of sha256: followed by 64 characters yields those characters; any other algorithm or
    /// length yields null, which leaves only the direct source and skips the hash check.
    /// </summary>
    internal static string? ParseSha256Digest(string? value)
    {
        const string prefix = "sha256:";
        if (value is null || !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var hex = value[prefix.Length..].Trim();
        return hex.Length == 64 ? hex : null;
    }

    internal static bool MatchesDigest(string path, string? digest)
    {
        // No published digest means the product-name and version check is the only verification.
        if (digest is null) return true;
        try
        {
            using var stream = File.OpenRead(path);
            // Convert.ToHexString produces uppercase hex, hence the case-insensitive comparison.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, digest, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true once the script process has started; the swap itself happens only after this
    /// process exits or the script's 60-second wait runs out.
    /// </summary>
    public bool RestartAndInstall(out string error)
    {
        error = string.Empty;
        var target = Environment.ProcessPath;
        // Runs only as a host named WinIsland.exe, so a development or renamed host never starts
        // the swap.
        if (target is null ||
            !string.Equals(Path.GetFileName(target), "WinIsland.exe", StringComparison.OrdinalIgnoreCase))
        {
            error = "当前是开发调试运行，请打开发布页手动下载";
            return false;
        }
        var update = DownloadedPath;
        if (update is null || !File.Exists(update))
        {
            error = "安装文件不存在，请重新下载";
            return false;
        }
        var directory = Path.GetDirectoryName(target);
        if (string.IsNullOrEmpty(directory))
        {
            error = "无法定位程序目录，请打开发布页手动下载";
            return false;
        }

        // Test the directory before handing off the app, so a read-only install
        // does not leave the user without a running island.
        try
        {
            // A unique name keeps the test from colliding with an existing file.
            var probe = Path.Combine(directory, ".winisland-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch
        {
            error = "程序目录不可写，请把 WinIsland 放到可写目录或打开发布页手动下载";
            return false;
        }
        try
        {
            var script = Path.Combine(Path.GetTempPath(), "WinIsland-update-" + Guid.NewGuid().ToString("N") + ".ps1");
            // The byte-order mark makes Windows PowerShell read the script as UTF-8, keeping
            // non-ASCII paths intact.
            File.WriteAllText(script, BuildUpdaterScript(target, update), new UTF8Encoding(true));
            Process.Start(new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Installing counts as busy, so no further check or download starts afterwards.
            SetState(UpdateState.Installing);
            return true;
        }
        catch (Exception)
        {
            error = "无法启动更新程序，请打开发布页手动下载";
            return false;
        }
    }

    /// <summary>
    /// Example: " v1.2.4-beta " is trimmed, loses the v and the suffix, and parses as 1.2.4; "1" or
    /// "latest" gives null, because Version needs two to four numeric parts.
    /// </summary>
    internal static Version? ParseVersion(string tag)
    {
        var value = tag.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
            value = value[1..];
        var suffix = value.IndexOfAny(['-', '+']);
        if (suffix >= 0) value = value[..suffix];
        return Version.TryParse(value, out var version) ? version : null;
    }

    /// <summary>
    /// Builds a script that polls up to 300 times at 200 ms for this process to exit, renames the
    /// target to .old, moves the update in, starts it, and deletes the backup after two seconds. On
    /// any failure it restores the backup and relaunches the app if no WinIsland process is
    /// running, then deletes itself. The $$ raw string means only doubled braces interpolate.
    /// </summary>
    internal static string BuildUpdaterScript(string target, string update)
    {
        // Both paths sit inside single-quoted PowerShell strings, where a doubled apostrophe is
        // the only escape needed.
        static string Escape(string value) => value.Replace("'", "''");
        // Captured while the current app is still running, so the script waits for this exact
        // process.
        var processId = Environment.ProcessId;
        return $$"""
$ErrorActionPreference = 'SilentlyContinue'
$target = '{{Escape(target)}}'
$update = '{{Escape(update)}}'
$backup = "$target.old"

# Wait for the island to exit before touching its executable.
for ($i = 0; $i -lt 300; $i++) {
    if (-not (Get-Process -Id {{processId}} -ErrorAction SilentlyContinue)) { break }
    Start-Sleep -Milliseconds 200
}
Start-Sleep -Milliseconds 400

try {
    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force }
    Move-Item -LiteralPath $target -Destination $backup -Force -ErrorAction Stop
    Move-Item -LiteralPath $update -Destination $target -Force -ErrorAction Stop
    Start-Process -FilePath $target -WorkingDirectory (Split-Path -LiteralPath $target)
    Start-Sleep -Seconds 2
    Remove-Item -LiteralPath $backup -Force
} catch {
    if (Test-Path -LiteralPath $backup) {
        Move-Item -LiteralPath $backup -Destination $target -Force
    }

    if (-not (Get-Process -Name 'WinIsland' -ErrorAction SilentlyContinue)) {
        Start-Process -FilePath $target -WorkingDirectory (Split-Path -LiteralPath $target)
    }
}

Remove-Item -LiteralPath $PSCommandPath -Force
""";
    }

    private static void TryDelete(string path)
    {
        // Failures are ignored, since callers delete the file only as cleanup.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Every call replaces Message, so a call without one clears the previous text. Progress is
    /// kept during Downloading, set to 1 for Downloaded and reset to 0 for every other state.
    /// </summary>
    private void SetState(UpdateState state, string? message = null)
    {
        State = state;
        Message = message;
        if (state != UpdateState.Downloading)
            Progress = state == UpdateState.Downloaded ? 1 : 0;
        Post(() => StateChanged?.Invoke());
    }

    /// <summary>Marshals status notifications back to the WPF thread; background
    /// transfer callbacks can arrive from a thread pool thread.</summary>
    private static void Post(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a WPF Application, or when already on its thread, the action runs inline;
        // otherwise BeginInvoke queues it, so handlers run later and out of band.
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Runs once; afterwards Start, ApplyAutoCheckSetting, CheckAsync and DownloadAsync all return
    /// early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _client.Dispose();
    }
}
