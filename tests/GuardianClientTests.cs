/*
 * Tests GuardianClient against a NamedPipeServerStream opened in the test itself. Each test reads
 * and writes the server end directly to check the hello line, command delivery, health-line
 * formatting, and behaviour when nothing is listening.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using AtlasPlatform;
using Xunit;

public class GuardianClientTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own pipe name. The "N" format
    /// gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _pipeName = "atlas-guardian-test-" + Guid.NewGuid().ToString("N");

    private (NamedPipeServerStream pipe, Task connected) Serve()
    {
        var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Starts waiting before the client connects, so Connect's two-second attempt finds the
        // server listening.
        return (pipe, pipe.WaitForConnectionAsync());
    }

    [Fact]
    public async Task Connect_SaysHelloAndHandsOnGuardiansCommands()
    {
        var (pipe, connected) = Serve();
        using (pipe)
        {
            var commands = new BlockingCollection<string>();
            Assert.True(new GuardianClient(_pipeName).Connect("atlas-performance", "1.0.0", commands.Add));
            await connected;
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            Assert.Equal("hello\tatlas-performance\t1.0.0", await reader.ReadLineAsync());

            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            // The leading empty line checks that blank lines are skipped rather than delivered as
            // empty commands.
            await writer.WriteAsync("\nperformance.refresh\n");
            // Waits up to 5000 ms because onCommand runs on the client's own reader thread.
            Assert.True(commands.TryTake(out var cmd, 5000));
            Assert.Equal("performance.refresh", cmd);
        }
    }

    [Fact]
    public async Task Send_WritesOneHealthLineWithThePairsInOrder()
    {
        var (pipe, connected) = Serve();
        using (pipe)
        {
            var client = new GuardianClient(_pipeName);
            Assert.True(client.Connect("atlas-performance", "1.0.0", _ => { }));
            await connected;
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            // Discards the hello line.
            await reader.ReadLineAsync();

            // The tab and newline inside a value must come out as spaces so the line keeps its
            // field count.
            client.Send(new[] { "performanceScore", "64", "mainCause", "RAM\tpressure\nnow", "ram", "86" });
            Assert.Equal("health\tperformanceScore\t64\tmainCause\tRAM pressure now\tram\t86", await reader.ReadLineAsync());
        }
    }

    [Fact]
    public void Connect_WithNothingListening_ReturnsFalseAndSendDoesNothing()
    {
        var client = new GuardianClient(_pipeName);
        Assert.False(client.Connect("atlas-performance", "1.0.0", _ => { }));
        // Passes only if Send after a failed Connect returns without throwing.
        client.Send(new[] { "ram", "50" });
    }
}
