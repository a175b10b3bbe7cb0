using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Session;
using Timer = System.Threading.Timer;

namespace SistemIzleyici.Services;

/// <summary>
/// Counts graphics present starts per process and swap chain from a real-time
/// ETW session. It trusts the owning process PID that Windows attached to the
/// event.
///
/// DXGI presents are taken from the `PresentStart` and `PresentMPO_Start`
/// opcodes, never the resolve/complete/stop events on the same provider.
/// Direct3D 9 presents are taken from its numeric event 1.
/// </summary>
public sealed class FpsMonitor : IDisposable
{
    private const string SessionName = "SistemIzleyici-FPS";
    private const int DxgiPresentStart = 42;
    private const int DxgiPresentMpoStart = 55;
    private const int D3D9PresentStart = 1;

    private TraceEventSession? _session;
    private Mutex? _sessionLease;
    private Timer? _cleanupTimer;
    private volatile FpsStatus _status;
    private volatile string? _error;

    public FpsStatus Status { get => _status; private set => _status = value; }
    public string? Error { get => _error; private set => _error = value; }

    public void Start()
    {
        // A second Start while the lease is held does nothing, so the ETW session is never created
        // twice.
        if (_sessionLease is not null)
            return;

        // IsElevated returns a nullable bool, so an unknown answer is treated as not elevated.
        if (TraceEventSession.IsElevated() != true)
        {
            Status = FpsStatus.NotElevated;
            return;
        }

        try
        {
            // The ETW session is global, not per process.
            Mutex lease = new(false, @"Global\SistemIzleyici-FPS-Owner", out bool createdNew);
            // Another process holds the machine-wide lease, so it is reported as AlreadyRunning
            // and that process's session is left untouched.
            if (!createdNew)
            {
                lease.Dispose();
                Status = FpsStatus.AlreadyRunning;
                return;
            }

            _sessionLease = lease;
            using TraceEventSession? previous = TraceEventSession.GetActiveSession(SessionName);
            // Session names are machine-wide, so a session with this name that is still running is
            // stopped before Create opens a new one.
            previous?.Stop(true);
            TraceEventSession session = new(SessionName,
                TraceEventSessionOptions.Create)
                { StopOnDispose = true };
            _session = session;
            session.EnableProvider(DxgiProvider);
            session.EnableProvider(D3D9Provider);
            // The handler is attached before Process starts, so no early present is dropped.
            session.Source.AllEvents += OnEvent;
            _cleanupTimer = new Timer(_ => RemoveStaleChains(), null, Stale, Stale);

            // Process blocks until the session stops, so it runs on its own background thread.
            Thread thread = new(() => ProcessEvents(session)) { IsBackground = true, Name = "FPS ETW" };
            Status = FpsStatus.Running;
            thread.Start();
        }
        catch (Exception ex)
        {
            Status = FpsStatus.Failed;
            Error = ex.Message;
            // Dispose clears the lease, so a later Start can try again.
            Dispose();
        }
    }

    private void ProcessEvents(TraceEventSession session)
    {
        try { session.Source.Process(); }
        catch (Exception ex) { Error = ex.Message; Status = FpsStatus.Failed; }
    }

    private void OnEvent(Microsoft.Diagnostics.Tracing.TraceEvent data)
    {
        int id = (int)data.ID;
        bool presentStart = (data.ProviderGuid == DxgiProvider &&
            id is DxgiPresentStart or DxgiPresentMpoStart) ||
            (data.ProviderGuid == D3D9Provider && id == D3D9PresentStart);
        if (!presentStart)
            return;

        byte[] payload = data.EventData();
        // The swap chain pointer is the first payload field, and its width follows the event's
        // pointer size. A short payload gives 0, so those presents share one chain per process and
        // provider.
        ulong swapChain = data.PointerSize switch
        {
            4 when payload.Length >= sizeof(uint) => BitConverter.ToUInt32(payload),
            8 when payload.Length >= sizeof(ulong) => BitConverter.ToUInt64(payload),
            _ => 0,
        };
        ChainKey key = new(data.ProcessID, data.ProviderGuid, swapChain);
        DateTime when = data.TimeStamp;
        lock (_lock)
        {
            if (!_presents.TryGetValue(key, out var times))
                _presents[key] = times = new Queue<DateTime>();
            times.Enqueue(when);
            // Trimming is measured from this event's own timestamp, and the newest entry is always
            // kept, so a queue is never empty when GetFps or RemoveStaleChains call Last().
            while (times.Count > 0 && when - times.Peek() > Keep)
                times.Dequeue();
        }
    }

    /// <summary>True for any current input and graphics API that has presented.</summary>
    public bool HasRecentPresent(int processId)
    {
        DateTime now = DateTime.Now;
        lock (_lock)
            return _presents.Any(p => p.Key.ProcessId == processId &&
                p.Value.Count > 0 && now - p.Value.Last() <= Keep);
    }

    /// <summary>
    /// FPS over the newest one-second run for one confirmed process PID.
    /// Independent swap chains are separate presenters. A backbuffer resize/
    /// recreate starts a new chain, so use the fastest still-current chain
    /// rather than summing old and new surfaces.
    /// </summary>
    public double? GetFps(int processId)
    {
        DateTime now = DateTime.Now;
        double? best = null;
        lock (_lock)
        {
            foreach (var (key, times) in _presents)
            {
                if (key.ProcessId != processId)
                    continue;
                DateTime last = times.Last();
                if (now - last > Stale)
                    continue;
                // The window is measured back from the newest present. For example, 61 presents
                // spanning 1.0 s give 60 intervals, which is 60 fps.
                var recent = times.Where(t => last - t <= Window).ToList();
                if (recent.Count < 2)
                    continue;
                double span = (last - recent[0]).TotalSeconds;
                if (span <= 0)
                    continue;
                double fps = (recent.Count - 1) / span;
                if (best is null || fps > best)
                    best = fps;
            }
        }
        return best;
    }

    /// <summary>Drops chains whose target process has stopped presenting.</summary>
    private void RemoveStaleChains()
    {
        DateTime now = DateTime.Now;
        lock (_lock)
            foreach (ChainKey key in _presents.Where(p => now - p.Value.Last() > Stale).Select(p => p.Key).ToList())
                _presents.Remove(key);
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
        try { _session?.Dispose(); }
        finally
        {
            _session = null;
            _sessionLease?.Dispose();
            _sessionLease = null;
        }
    }

    /// <summary>A process cannot own unrelated allocator-reused objects.</summary>
    private readonly record struct ChainKey(
        int ProcessId,
        Guid Provider,
        ulong SwapChain);
    private readonly Dictionary<ChainKey, Queue<DateTime>> _presents = [];
    private readonly object _lock = new();

    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3D9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    /// <summary>
    /// Keep must be at least Window so that a full window is still held, and Stale is longer than
    /// Keep.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Stale = TimeSpan.FromSeconds(3);
}

public enum FpsStatus { NotStarted, Running, NotElevated, AlreadyRunning, Failed }
