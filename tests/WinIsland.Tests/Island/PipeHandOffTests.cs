/*
 * A second instance hands its command to the running one with NotificationPipeServer.TrySendCommand:
 * one UTF-8 line on the "WinIsland" pipe. The receiving end here is a plain pipe server, because
 * NotificationPipeServer hands each line to the WPF Application, which does not load on Linux.
 */
using System.IO.Pipes;
using System.Text;
using WinIsland.Services;

namespace WinIsland.Tests.Island;

public class PipeHandOffTests
{
    [Fact]
    public async Task TrySendCommand_DeliversOneLineToTheRunningInstance()
    {
        await using var server = new NamedPipeServerStream(NotificationPipeServer.PipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();

        var sent = await Task.Run(() => NotificationPipeServer.TrySendCommand("""{"action":"show","pane":3}""", 2000));
        await accepted.WaitAsync(TimeSpan.FromSeconds(2));
        using var reader = new StreamReader(server, Encoding.UTF8);

        Assert.True(sent);
        Assert.Equal("""{"action":"show","pane":3}""", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(2)));
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void TrySendCommand_WithNoInstanceRunningReturnsFalse()
    {
        Assert.False(NotificationPipeServer.TrySendCommand("""{"action":"show"}""", 100));
    }
}
