using System.ComponentModel;
using System.Diagnostics;

namespace SistemIzleyici.Services;

/// <summary>Bir işlemin anlık örneği. StartTicks okunamadıysa 0'dır.</summary>
public sealed record ProcessSample(int Pid, long StartTicks, string Name, double CpuPercent, long MemoryBytes, int Threads);

/// <summary>
/// Çalışan işlemleri listeler; CPU kullanımını önceki okumadan bu yana geçen süreye göre türetir.
/// </summary>
public sealed class ProcessMonitor
{
    // Windows'un sonlandırılınca sistemi çökerten kritik işlemleri.
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
        { "csrss", "smss", "wininit", "winlogon", "services", "lsass" };

    // Önceki örnek: (PID, başlangıç) başına toplam işlemci süresi.
    private Dictionary<(int, long), TimeSpan> _previous = [];
    private readonly Stopwatch _clock = new();
    private readonly object _lock = new();

    public IReadOnlyList<ProcessSample> Read()
    {
        lock (_lock)
        {
            // On the first call elapsed is 0, so every CPU figure is 0.
            double elapsed = _clock.IsRunning ? _clock.Elapsed.TotalSeconds : 0;
            _clock.Restart();
            var current = new Dictionary<(int, long), TimeSpan>();
            var samples = new List<ProcessSample>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        long ticks = StartTicks(p);
                        double cpu = 0;
                        // Protected processes refuse the CPU time; they show 0.
                        try
                        {
                            var total = p.TotalProcessorTime;
                            current[(p.Id, ticks)] = total;
                            if (elapsed > 0 && _previous.TryGetValue((p.Id, ticks), out var before))
                                cpu = (total - before).TotalSeconds / (elapsed * Environment.ProcessorCount) * 100;
                        }
                        catch (Win32Exception) { }
                        samples.Add(new ProcessSample(p.Id, ticks, p.ProcessName, cpu, p.WorkingSet64, p.Threads.Count));
                    }
                    catch (InvalidOperationException) { } // ended while being read
                }
            }
            _previous = current;
            return samples;
        }
    }

    /// <summary>Bu programın kendisini, boşta/System işlemlerini ve kritik Windows işlemlerini reddeder.</summary>
    public static string? KillBlockReason(int pid, string name)
    {
        if (pid == Environment.ProcessId)
            return "Sistem İzleyici kendini sonlandıramaz.";
        if (pid is 0 or 4)
            return $"{name} bir sistem işlemidir; sonlandırılamaz.";
        if (Critical.Contains(name))
            return $"{name} kritik bir Windows işlemidir; sonlandırılırsa sistem çöker.";
        return null;
    }

    /// <summary>İşlemi yalnızca başlangıç zamanı hâlâ aynıysa sonlandırır; başarıda null, yoksa neden.</summary>
    public static string? Kill(int pid, long startTicks)
    {
        using var p = Find(pid, startTicks);
        if (p is null) return Gone;
        try
        {
            p.Kill();
            return null;
        }
        catch (Win32Exception ex) { return Reason(ex); }
        catch (InvalidOperationException) { return Gone; }
    }

    internal const string Gone = "işlem artık çalışmıyor.";

    /// <summary>The process with that PID, only while its start time still matches.</summary>
    internal static Process? Find(int pid, long startTicks)
    {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
        if (StartTicks(p) == startTicks) return p;
        p.Dispose();
        return null;
    }

    /// <summary>Başlangıç zamanının UTC tikleri; okunamazsa 0.</summary>
    internal static long StartTicks(Process p)
    {
        try { return p.StartTime.ToUniversalTime().Ticks; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return 0; }
    }

    internal static string Reason(Win32Exception ex) => ex.NativeErrorCode == 5 ? "erişim reddedildi." : ex.Message;
}
