/*
 * Stand-in for the release feed UpdateService checks (GET /releases/latest, FeedUrl) and the asset
 * it downloads (GET /download/WinIsland.exe). The latest release is the file at AssetPath with tag
 * Tag; the feed names it as asset "WinIsland.exe" with the file's real size and "sha256:<hex>"
 * digest, read when asked. The download honours "Range: bytes=N-" (206 with Content-Range, 416 past
 * the end). As GitHub does, a request without a User-Agent answers 403.
 */
using System.Net;
using System.Security.Cryptography;

namespace WinIsland.Stubs;

public sealed class ReleaseFeedStub(string assetPath, string tag) : StubServer
{
    public string AssetPath { get; } = assetPath;

    public string Tag { get; set; } = tag;

    public string FeedUrl => BaseUrl + "releases/latest";

    public string AssetUrl => BaseUrl + "download/WinIsland.exe";

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (string.IsNullOrWhiteSpace(request.UserAgent))
        {
            WriteJson(response, 403, new { message = "Request forbidden by administrative rules. Please make sure your request has a User-Agent header" });
            return;
        }
        switch (request.Url?.AbsolutePath)
        {
            case "/releases/latest": WriteFeed(response); break;
            case "/download/WinIsland.exe": WriteAsset(request, response); break;
            default: WriteJson(response, 404, new { message = "Not Found" }); break;
        }
    }

    private void WriteFeed(HttpListenerResponse response)
    {
        var bytes = File.ReadAllBytes(AssetPath);
        WriteJson(response, 200, new
        {
            tag_name = Tag,
            html_url = BaseUrl + "releases/tag/" + Tag,
            assets = new[]
            {
                new
                {
                    name = "WinIsland.exe",
                    browser_download_url = AssetUrl,
                    size = (long)bytes.Length,
                    digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)),
                },
            },
        });
    }

    private void WriteAsset(HttpListenerRequest request, HttpListenerResponse response)
    {
        var bytes = File.ReadAllBytes(AssetPath);
        long start = 0;
        var range = request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith('-')
            && long.TryParse(range["bytes=".Length..^1], out var from))
        {
            if (from >= bytes.Length)
            {
                response.StatusCode = 416;
                response.Headers["Content-Range"] = $"bytes */{bytes.Length}";
                return;
            }
            start = from;
            response.StatusCode = 206;
            response.Headers["Content-Range"] = $"bytes {start}-{bytes.Length - 1}/{bytes.Length}";
        }
        response.ContentType = "application/octet-stream";
        response.Headers["Accept-Ranges"] = "bytes";
        response.ContentLength64 = bytes.Length - start;
        response.OutputStream.Write(bytes, (int)start, (int)(bytes.Length - start));
    }
}
