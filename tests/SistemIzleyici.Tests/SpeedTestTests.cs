/*
 * Runs SpeedTest.RunAsync end to end over loopback HTTP, pointing it at a server through the
 * SISTEMIZLEYICI_SPEEDTEST_URL environment variable. xUnit builds a new instance per test, so
 * every test starts its own dotnet server process and Dispose kills it. One test overrides the
 * variable with an in-process HttpListener that fails every other transfer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

/// <summary>Runs SpeedTest against the stand-in server in stubs/SpeedTestServer on a free loopback port.</summary>
public sealed class SpeedTestTests : IDisposable
{
    private readonly Process _server;

    public SpeedTestTests()
    {
        // Binding port 0 lets the OS choose a free port, and stopping at once leaves that port for
        // the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SpeedTestServer.dll"), port.ToString()])
        {
            RedirectStandardOutput = true,
        })!;
        // The server prints one line once it listens.
        _server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("SISTEMIZLEYICI_SPEEDTEST_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the callback synchronously, so every report has landed
    /// when RunAsync's task completes and progress can be asserted.
    /// </summary>
    private sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task RunAsync_MeasuresAgainstTheStandIn()
    {
        double progress = 0;
        var result = await SpeedTest.RunAsync(new Sink<double>(p => progress = p), new Sink<string>(_ => { }),
            new Sink<SpeedSample>(_ => { }), CancellationToken.None);

        Assert.True(result.PingMs > 0);
        Assert.True(result.DownBytesPerSec > 0);
        Assert.True(result.UpBytesPerSec > 0);
        Assert.Equal("LCL", result.Server);
        Assert.Equal(100, progress);
    }

    [Fact]
    public async Task RunAsync_FailedRequest_StreamGoesOnWithTheNext()
    {
        // A server of the test's own that answers every other transfer with 503.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        int transfers = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    await context.Request.InputStream.CopyToAsync(Stream.Null);
                    // A missing bytes parameter reads as one byte. Zero-byte requests skip the
                    // shared, concurrently incremented counter and always succeed, so only real
                    // transfers alternate: the first gets 503, the second is served, the third
                    // fails again.
                    long left = long.Parse(context.Request.QueryString["bytes"] ?? "1");
                    if (left > 0 && Interlocked.Increment(ref transfers) % 2 == 1) context.Response.StatusCode = 503;
                    else if (context.Request.HttpMethod == "GET")
                        for (context.Response.ContentLength64 = left; left > 0; left -= 65536)
                            await context.Response.OutputStream.WriteAsync(new byte[Math.Min(left, 65536)]);
                    context.Response.Close();
                });
            }
        });
        Environment.SetEnvironmentVariable("SISTEMIZLEYICI_SPEEDTEST_URL", $"http://127.0.0.1:{port}");

        var result = await SpeedTest.RunAsync(new Sink<double>(_ => { }), new Sink<string>(_ => { }),
            new Sink<SpeedSample>(_ => { }), CancellationToken.None);

        // Both rates stay positive only if RunAsync carries on after a 503.
        Assert.True(result.DownBytesPerSec > 0);
        Assert.True(result.UpBytesPerSec > 0);
    }

    [Fact]
    public async Task RunAsync_CancelledToken_Throws()
    {
        // This holds only while a full run takes longer than three seconds. ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SpeedTest.RunAsync(new Sink<double>(_ => { }),
            new Sink<string>(_ => { }), new Sink<SpeedSample>(_ => { }), cts.Token));
    }
}
