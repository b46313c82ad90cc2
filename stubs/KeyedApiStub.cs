/*
 * Stand-in base for a keyed web API: the key comes as "Authorization: Bearer <key>" and is looked up
 * in Accounts. An unknown or missing key answers 401; each request counts against the account's
 * RequestBudget, and a request over it answers 429; a path other than Path answers 404. Otherwise
 * Answer builds the 200 body from the account.
 */
using System.Collections.Concurrent;
using System.Net;

namespace WinIsland.Stubs;

public class StubAccount
{
    public int RequestBudget { get; init; } = int.MaxValue;

    internal int Requests;
}

public abstract class KeyedApiStub<TAccount> : StubServer where TAccount : StubAccount
{
    protected KeyedApiStub(string path) => Path = path;

    public string Path { get; }

    public string Url => BaseUrl + Path.TrimStart('/');

    public ConcurrentDictionary<string, TAccount> Accounts { get; } = new(StringComparer.Ordinal);

    protected abstract object Answer(TAccount account);

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod != "GET" || !string.Equals(request.Url?.AbsolutePath, Path, StringComparison.Ordinal))
        {
            WriteJson(response, 404, new { error = new { message = "Not Found" } });
            return;
        }
        var authorization = request.Headers["Authorization"] ?? string.Empty;
        var key = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Trim() : string.Empty;
        if (!Accounts.TryGetValue(key, out var account))
        {
            WriteJson(response, 401, new { error = new { message = "Authentication Fails, Your api key is invalid" } });
            return;
        }
        if (Interlocked.Increment(ref account.Requests) > account.RequestBudget)
        {
            WriteJson(response, 429, new { error = new { message = "Rate limit reached for requests" } });
            return;
        }
        WriteJson(response, 200, Answer(account));
    }
}
