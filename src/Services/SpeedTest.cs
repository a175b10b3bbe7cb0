/*
 * Measures latency, download speed and upload speed against an HTTP speed-test server, and reports
 * progress, status text and rate samples while it runs. RunAsync runs three phases in order:
 * latency from a series of zero-byte requests, then download, then upload through the shared
 * MeasureAsync loop. MeasureAsync starts several RunWorker loops. Each loop keeps calling a
 * download or upload worker, and each worker adds the bytes it moves to one shared counter with
 * Interlocked.Add. When the phase time is up the loop cancels the workers, waits for them, and
 * computes the rate from bytes counted after the warm-up point.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace SistemIzleyici.Services;

public sealed record SpeedTestResult(double PingMs, double JitterMs, double DownBytesPerSec,
    double UpBytesPerSec, string Server);

/// <summary>Test sırasında akan tek bir hız örneği (faz + bayt/sn).</summary>
public sealed record SpeedSample(string Phase, double Value);

/// <summary>
/// Cloudflare tabanlı HTTP hız testi: gecikme kesikli ölçülür, indirme ve yükleme
/// uzun süren birkaç paralel akışla yapılıp son dönemden hesaplanır; böylece ağın
/// gerçek tavanı görülür.
/// </summary>
public static class SpeedTest
{
    /// <summary>Sunucunun adresi; SISTEMIZLEYICI_SPEEDTEST_URL bir çalıştırmayı başka sunucuya yöneltir.</summary>
    static string BaseUrl =>
        Environment.GetEnvironmentVariable("SISTEMIZLEYICI_SPEEDTEST_URL")?.TrimEnd('/') ?? "https://speed.cloudflare.com";
    /// <summary>Her faz en az bu kadar sürer; uzun süreli ortalama seyri yansıtır.</summary>
    static readonly TimeSpan PhaseDuration = TimeSpan.FromSeconds(10);
    /// <summary>Bu süre dolunca ölçüm başlar; el sıkışma ve soğuk başlangıç dışarıda kalır.</summary>
    static readonly TimeSpan WarmUp = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Number of parallel RunWorker loops each phase starts; the handler's limit of 16 connections
    /// per server leaves room for all six download streams at once.
    /// </summary>
    const int DownloadStreams = 6;
    const int UploadStreams = 4;
    /// <summary>Tek indirme isteği başına bayt; boydan bağımsız, dilimin bitmesi beklenmez.</summary>
    const long DownloadChunk = 25_000_000;
    /// <summary>
    /// Bytes per POST; CountingContent writes them in 1 MiB blocks, so 8,000,000 bytes go out as 7
    /// full blocks plus 659,968 bytes.
    /// </summary>
    const long UploadChunk = 8_000_000;

    static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// One random block is reused by every upload stream and request; CountingContent only ever
    /// reads it.
    /// </summary>
    static readonly byte[] UploadBlock = CreateUploadBlock();

    static HttpClient CreateClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            MaxConnectionsPerServer = 16,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            // Without an infinite timeout, HttpClient's default limit could cut off long
            // transfers; every stop here comes from a cancellation token instead.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SistemIzleyici");
        return client;
    }

    /// <summary>
    /// Progress runs from 0 to 10 during latency, 10 to 55 during download and 55 to 100 during
    /// upload; a failure or cancellation in any phase ends the run with an exception.
    /// </summary>
    public static async Task<SpeedTestResult> RunAsync(IProgress<double> progress,
        IProgress<string> live, IProgress<SpeedSample> samples, CancellationToken token)
    {
        live.Report("Gecikme ölçülüyor…");
        samples.Report(new SpeedSample("Gecikme", 0));
        var (ping, jitter, server) = await MeasureLatencyAsync(token);
        samples.Report(new SpeedSample("Gecikme", ping));
        progress.Report(10);

        live.Report("İndirme ölçülüyor…");
        double down = await MeasureAsync(DownloadStreams, DownloadWorker, "İndirme", 10, 55,
            progress, live, samples, token);

        live.Report("Yükleme ölçülüyor…");
        double up = await MeasureAsync(UploadStreams, UploadWorker, "Yükleme", 55, 100,
            progress, live, samples, token);

        return new SpeedTestResult(ping, jitter, down, up, server);
    }

    /// <summary>Tam ping: kesikli bayt isteklerinin ortancası; sunucu cf-ray'den gelir.</summary>
    static async Task<(double ping, double jitter, string? server)> MeasureLatencyAsync(
        CancellationToken token)
    {
        var times = new List<double>();
        string? server = null;
        // Eleven requests are sent, but the first only opens the connection, so ten timings are
        // kept.
        for (int i = 0; i < 11; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var response = await Client.GetAsync($"{BaseUrl}/__down?bytes=0",
                HttpCompletionOption.ResponseHeadersRead, token);
            sw.Stop();
            response.EnsureSuccessStatusCode();
            if (i > 0) times.Add(sw.Elapsed.TotalMilliseconds); // ilk çıkış bağlantı kurar
            if (server is null && response.Headers.TryGetValues("cf-ray", out var rays))
            {
                string? ray = rays.FirstOrDefault();
                if (ray is not null && ray.Contains('-'))
                    server = ray[(ray.LastIndexOf('-') + 1)..];
            }
        }
        double jitter = 0;
        // Gaps between neighbours are summed in the order the requests were made. For timings
        // 20, 29, 20, 29… ms that is 9 ms.
        for (int i = 1; i < times.Count; i++)
            jitter += Math.Abs(times[i] - times[i - 1]);
        times.Sort();
        // With ten timings this picks index 5, the upper of the two middle values.
        double ping = times[times.Count / 2];
        // Jitter is the summed gap divided by the nine gaps between ten timings, so 81 ms in total
        // gives 9 ms.
        return (ping, jitter / (times.Count - 1), server);
    }

    /// <summary>
    /// One request's worth of transfer, reporting each byte count it moves through the callback.
    /// </summary>
    delegate Task Worker(Action<long> count, CancellationToken token);

    static async Task<double> MeasureAsync(int streams, Worker worker, string label,
        double from, double to, IProgress<double> progress, IProgress<string> live,
        IProgress<SpeedSample> samples, CancellationToken token)
    {
        long total = 0;
        samples.Report(new SpeedSample(label, 0));
        // The linked source lets the phase stop its own workers without touching the caller's
        // token, while a caller cancellation still reaches them.
        using var phase = CancellationTokenSource.CreateLinkedTokenSource(token);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // ToList starts every worker now; a lazy Select would start none until WhenAll.
        var workers = Enumerable.Range(0, streams).Select(_ => RunWorker(worker,
            n => Interlocked.Add(ref total, n), phase.Token)).ToList();

        long warmBytes = -1;
        double warmTime = 0;
        long lastBytes = 0;
        double lastTime = 0;
        while (clock.Elapsed < PhaseDuration)
        {
            await Task.Delay(250, token);
            double now = clock.Elapsed.TotalSeconds;
            long bytes = Interlocked.Read(ref total);
            // The warm-up snapshot is taken once, on the first 250 ms tick at or after two
            // seconds.
            if (warmBytes < 0 && clock.Elapsed >= WarmUp)
            {
                warmBytes = bytes;
                warmTime = now;
            }

            // A live sample goes out at most every half second, which with 250 ms ticks is usually
            // every second tick.
            if (now - lastTime >= 0.5)
            {
                double sample = (bytes - lastBytes) / (now - lastTime);
                live.Report($"{label}: {NetworkMonitor.FormatRate(sample)}");
                samples.Report(new SpeedSample(label, sample));
                lastBytes = bytes;
                lastTime = now;
            }
            // Example: at 5 s into the download phase this reports 10 + 45 × 0.5 = 32.5.
            progress.Report(from + (to - from) * Math.Min(1, now / PhaseDuration.TotalSeconds));
        }

        long end = Interlocked.Read(ref total);
        double elapsed = clock.Elapsed.TotalSeconds;
        // Workers must finish before returning so none keeps adding bytes; they swallow
        // cancellation, so the caller's cancellation is rethrown afterwards.
        phase.Cancel();
        await Task.WhenAll(workers);
        token.ThrowIfCancellationRequested();

        // Example: 20 MB counted at 2 s and 120 MB at 10 s gives 100 MB / 8 s = 12.5 MB/s; the
        // 0.001 floor keeps the divisor above zero.
        double result = warmBytes < 0
            ? end / elapsed
            : (end - warmBytes) / Math.Max(0.001, elapsed - warmTime);
        samples.Report(new SpeedSample(label, result));
        return result;
    }

    /// <summary>Akışı sonsuz döngüde doldurur; faz iptal edilince biter.</summary>
    static async Task RunWorker(Worker worker, Action<long> count, CancellationToken token)
    {
        // Only cancellation, HTTP and I/O errors are caught, so a failed request just starts the
        // next one; bytes it moved before failing stay counted.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await worker(count, token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
            {
                // faz bitti ya da bu istek düştü; akış sonraki istekle sürer
            }
        }
    }

    static async Task DownloadWorker(Action<long> count, CancellationToken token)
    {
        using var response = await Client.GetAsync($"{BaseUrl}/__down?bytes={DownloadChunk}",
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[81920];
        int n;
        // Each read is counted as it arrives, so a 25 MB chunk that is cut off by cancellation
        // still contributes the bytes it has already received.
        while ((n = await stream.ReadAsync(buffer, token)) > 0)
            count(n);
    }

    static byte[] CreateUploadBlock()
    {
        var block = new byte[1024 * 1024];
        Random.Shared.NextBytes(block);
        return block;
    }

    /// <summary>
    /// Sends length bytes from the shared block and counts them as they are written to the request
    /// stream, so upload speed is measured on the sending side; TryComputeLength gives the request
    /// a fixed Content-Length.
    /// </summary>
    sealed class CountingContent(long length, Action<long> count) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream,
            TransportContext? context, CancellationToken token)
        {
            long left = length;
            while (left > 0)
            {
                int n = (int)Math.Min(left, UploadBlock.Length);
                await stream.WriteAsync(UploadBlock.AsMemory(0, n), token);
                count(n);
                left -= n;
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long len)
        {
            len = length;
            return true;
        }
    }

    static async Task UploadWorker(Action<long> count, CancellationToken token)
    {
        // The response body is not read; only its status is checked.
        using var content = new CountingContent(UploadChunk, count);
        using var response = await Client.PostAsync($"{BaseUrl}/__up", content, token);
        response.EnsureSuccessStatusCode();
    }
}
