/*
 * What the update check found, and where the update service stands. Idle is the default.
 */
namespace WinIsland.Services;

public sealed class UpdateInfo
{
    public string Tag { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string PageUrl { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public long Size { get; init; }

    public string SizeText => Size <= 0 ? string.Empty
        : Size >= 1048576 ? $"{Size / 1048576.0:0.0} MB"
        : $"{Size / 1024.0:0} KB";
}

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Downloaded,
    Installing,
    Failed,
}
