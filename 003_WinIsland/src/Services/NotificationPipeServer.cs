/*
 * Runs a background loop that serves a single inbound named pipe and reads UTF-8 text one line at
 * a time. Each line is parsed as an IslandCommand and handed to the main window on the UI thread.
 * Clients are served one after another: a session lasts until the client closes its end, and then
 * a fresh server instance is created. TrySendCommand is the client half for another local process,
 * and Dispose cancels the shared token that ends the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinIsland.Models;

namespace WinIsland.Services;

/// <summary>
/// <para>命名管道服务端, 接收 JSON 行协议的外部通知命令.</para>
/// </summary>
public sealed class NotificationPipeServer : IDisposable
{
    public const string PipeName = "WinIsland";
    /// <summary>
    /// The full Windows path form of PipeName.
    /// </summary>
    public const string PipePath = @"\\.\pipe\WinIsland";

    private readonly CancellationTokenSource _cancellation = new();
    private Task? _loop;

    public void Start() => _loop = Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                // 单实例但允许外部程序反复连接: 每轮循环创建一个读-only 服务端.
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Waits until a client connects or Dispose cancels; cancellation surfaces as
                // OperationCanceledException and leaves the outer loop.
                await server.WaitForConnectionAsync(_cancellation.Token);

                using var reader = new StreamReader(server, new UTF8Encoding(false));
                while (!_cancellation.IsCancellationRequested)
                {
                    // 显式传 token: .NET Core 的 ReadLineAsync() 无参数并不对应已取消 token.
                    var line = await reader.ReadLineAsync(_cancellation.Token);
                    // Null means the client closed its end; breaking out disposes this server so
                    // the next iteration can listen again.
                    if (line is null) break;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var command = IslandCommand.Parse(line);
                    // Lines that Parse rejects are dropped silently and the session keeps reading.
                    if (command is not null) Dispatch(command);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any other failure, such as a broken pipe, waits 300 ms before a new server is
                // built, so a repeating error does not spin the CPU.
                try { await Task.Delay(300, _cancellation.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private static void Dispatch(IslandCommand command)
    {
        var app = Application.Current;
        if (app is null) return;
        // BeginInvoke queues the call without waiting, so a slow handler on the UI thread never
        // stalls the pipe reader.
        app.Dispatcher.BeginInvoke(() =>
        {
            if (app.MainWindow is MainWindow window)
                window.HandleCommand(command);
        });
    }

    /// <summary>给 CLI 投递一条命令, 目标实例不存在时静默失败.</summary>
    public static bool TrySendCommand(string line, int timeoutMs = 900)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect throws if no server accepts within timeoutMs, for example when no instance
            // runs or another client holds the only server slot. The catch then turns that into
            // false.
            client.Connect(timeoutMs);
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(line);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling first makes the pending wait or read throw so the loop exits; it gets up to
        // 500 ms before the token source is disposed.
        _cancellation.Cancel();
        try { _loop?.Wait(500); }
        catch { /* 接收循环可能已经因 token 退出, 这里无需额外处理 */ }
        _cancellation.Dispose();
    }
}
