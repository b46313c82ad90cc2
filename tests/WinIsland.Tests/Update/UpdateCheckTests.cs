/*
 * The parts of UpdateService's check and download that run without WPF. UpdateService itself
 * cannot be built here: its constructor creates a DispatcherTimer and every state change goes
 * through Application.Current (WindowsBase/PresentationFramework, absent on Linux), so CheckAsync
 * and DownloadAsync run only on Windows. What runs: the tag comparison CheckAsync makes, and the
 * checks DownloadAsync applies to the file it fetched (product name, version prefix, digest from
 * the release stand-in's feed).
 */
using System.Net.Http;
using System.Text.Json;
using WinIsland.Services;
using WinIsland.Stubs;

namespace WinIsland.Tests.Update;

public class UpdateCheckTests
{
    private static readonly Version Current = UpdateService.CurrentVersion;

    [Theory]
    [InlineData(1, "", true)]
    [InlineData(1, "-beta", true)]
    [InlineData(0, "", false)]
    public void Check_FindsOnlyANewerTag(int buildStep, string suffix, bool newer)
    {
        var tag = $"v{Current.Major}.{Current.Minor}.{Current.Build + buildStep}{suffix}";

        var latest = UpdateService.ParseVersion(tag);

        Assert.NotNull(latest);
        Assert.Equal(newer, latest > Current);
    }

    [Fact]
    public async Task Download_IsAcceptedOnlyWithTheFeedDigestProductAndVersion()
    {
        var folder = Directory.CreateTempSubdirectory("winisland-update-").FullName;
        try
        {
            var release = Path.Combine(folder, "WinIsland.exe");
            File.Copy(typeof(UpdateService).Assembly.Location, release);
            using var feed = new ReleaseFeedStub(release, "v" + Current);
            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WinIsland/" + Current);
            using var document = JsonDocument.Parse(await client.GetStringAsync(feed.FeedUrl));
            var digest = UpdateService.ParseSha256Digest(document.RootElement.GetProperty("assets")[0].GetProperty("digest").GetString());
            var tampered = Path.Combine(folder, "tampered.exe");
            var bytes = File.ReadAllBytes(release);
            bytes[^1] ^= 0xFF;
            File.WriteAllBytes(tampered, bytes);

            Assert.True(UpdateService.VerifyDownloadedFile(release, new UpdateInfo { Version = Current.ToString() }));
            Assert.True(UpdateService.MatchesDigest(release, digest));
            Assert.False(UpdateService.MatchesDigest(tampered, digest));
            Assert.False(UpdateService.VerifyDownloadedFile(release, new UpdateInfo { Version = $"{Current.Major + 1}.0.0" }));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
