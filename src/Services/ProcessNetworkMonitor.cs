using System.Diagnostics;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace SistemIzleyici.Services;

public enum ProcessNetworkStatus { NotStarted, Running, NotElevated, AlreadyRunning, Failed }

/// <summary>Bir işlemin ağ kullanımı: son aralıktaki hız ve ölçüm başından beri toplam.</summary>
public sealed record ProcessNetUsage(string Name, double DownBytesPerSec, double UpBytesPerSec, long ReceivedBytes, long SentBytes);

/// <summary>
/// Counts bytes per process from the kernel's TCP/IP and UDP events (IPv4 and IPv6) in a
/// real-time ETW session. The kernel attaches the owning process PID to each event.
/// </summary>
public sealed class ProcessNetworkMonitor : IDisposable
{
    private const string SessionName = "SistemIzleyici-Net";

    private TraceEventSession? _session;
    private Mutex? _sessionLease;
    private volatile ProcessNetworkStatus _status;
    private volatile string? _error;

    public ProcessNetworkStatus Status { get => _status; private set => _status = value; }
    public string? Error { get => _error; private set => _error = value; }

    public void Start()
    {
        // A second Start while the lease is held does nothing.
        if (_sessionLease is not null)
            return;

        // IsElevated returns a nullable bool, so an unknown answer is treated as not elevated.
        if (TraceEventSession.IsElevated() != true)
        {
            Status = ProcessNetworkStatus.NotElevated;
            return;
        }

        try
        {
            // The ETW session is global, not per process.
            Mutex lease = new(false, @"Global\SistemIzleyici-Net-Owner", out bool createdNew);
            if (!createdNew)
            {
                lease.Dispose();
                Status = ProcessNetworkStatus.AlreadyRunning;
                return;
            }

            _sessionLease = lease;
            using TraceEventSession? previous = TraceEventSession.GetActiveSession(SessionName);
            // A session left running under this name is stopped before a new one is created.
            previous?.Stop(true);
            TraceEventSession session = new(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
            _session = session;
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            // The handlers are attached before Process starts, so no early packet is dropped.
            var kernel = session.Source.Kernel;
            kernel.TcpIpRecv += e => Add(e.ProcessID, e.size, 0);
            kernel.TcpIpSend += e => Add(e.ProcessID, 0, e.size);
            kernel.TcpIpRecvIPV6 += e => Add(e.ProcessID, e.size, 0);
            kernel.TcpIpSendIPV6 += e => Add(e.ProcessID, 0, e.size);
            kernel.UdpIpRecv += e => Add(e.ProcessID, e.size, 0);
            kernel.UdpIpSend += e => Add(e.ProcessID, 0, e.size);
            kernel.UdpIpRecvIPV6 += e => Add(e.ProcessID, e.size, 0);
            kernel.UdpIpSendIPV6 += e => Add(e.ProcessID, 0, e.size);

            // Process blocks until the session stops, so it runs on its own background thread.
            Thread thread = new(() => ProcessEvents(session)) { IsBackground = true, Name = "Net ETW" };
            lock (_lock) _clock.Restart();
            Status = ProcessNetworkStatus.Running;
            thread.Start();
        }
        catch (Exception ex)
        {
            Status = ProcessNetworkStatus.Failed;
            Error = ex.Message;
            // Dispose clears the lease, so a later Start can try again.
            Dispose();
        }
    }

    private void ProcessEvents(TraceEventSession session)
    {
        try { session.Source.Process(); }
        catch (Exception ex) { Error = ex.Message; Status = ProcessNetworkStatus.Failed; }
    }

    private void Add(int pid, int received, int sent)
    {
        lock (_lock)
        {
            if (!_traffic.TryGetValue(pid, out var t))
                _traffic[pid] = t = new Traffic();
            t.Received += received;
            t.Sent += sent;
        }
    }

    /// <summary>
    /// The processes with traffic since the previous call (the first call measures from Start),
    /// fastest first.
    /// </summary>
    public IReadOnlyList<ProcessNetUsage> GetTop(int count)
    {
        var active = new List<(int Pid, Traffic T, double Down, double Up, long Received, long Sent)>();
        lock (_lock)
        {
            double elapsed = _clock.Elapsed.TotalSeconds;
            _clock.Restart();
            foreach (var (pid, t) in _traffic)
            {
                long down = t.Received - t.LastReceived, up = t.Sent - t.LastSent;
                t.LastReceived = t.Received;
                t.LastSent = t.Sent;
                if (elapsed > 0 && down + up > 0)
                    active.Add((pid, t, down / elapsed, up / elapsed, t.Received, t.Sent));
            }
        }

        var top = active.OrderByDescending(a => a.Down + a.Up).Take(count).ToList();
        var result = new List<ProcessNetUsage>(top.Count);
        foreach (var (pid, t, down, up, received, sent) in top)
        {
            // The name is looked up once per PID; a process already gone keeps its PID as name.
            t.Name ??= NameOf(pid);
            result.Add(new ProcessNetUsage(t.Name, down, up, received, sent));
        }
        return result;
    }

    private static string NameOf(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return $"PID {pid}";
        }
    }

    public void Dispose()
    {
        try { _session?.Dispose(); }
        finally
        {
            _session = null;
            _sessionLease?.Dispose();
            _sessionLease = null;
        }
    }

    /// <summary>Byte totals of one PID; Last* hold the totals at the previous GetTop.</summary>
    private sealed class Traffic
    {
        public long Received, Sent, LastReceived, LastSent;
        public string? Name;
    }

    private readonly Dictionary<int, Traffic> _traffic = [];
    private readonly Stopwatch _clock = new();
    private readonly object _lock = new();
}
