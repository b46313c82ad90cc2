/*
 * Stand-in base: a small HTTP server (HttpListener) on 127.0.0.1 with a free port, answering each
 * request through Handle. BaseUrl ends with "/". Dispose stops it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WinIsland.Stubs;

public abstract class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected StubServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The real web APIs these stubs imitate answer over HTTPS on their own hosts; this one
        // answers plain HTTP on a loopback port that the OS picked through the port-0 probe above.
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string BaseUrl { get; }

    protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

    protected static void WriteJson(HttpListenerResponse response, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try { Handle(context.Request, context.Response); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            try { context.Response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        GC.SuppressFinalize(this);
    }
}
