/*
 * Gathers details for one process picked by PID and start time, and changes its priority. Read
 * first rechecks identity through ProcessMonitor.Find. It then opens a limited-query handle to
 * read the image path, parent PID, token user and priority class. Next it reads the owner-PID TCP
 * tables for IPv4 and IPv6, and last it takes counts and memory from the Process object. Each
 * failed step adds a reason to Errors and leaves its field null without aborting, except that an
 * exit noticed at the end turns the whole result into Exited.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SistemIzleyici.Services;

/// <summary>Bir TCP uç noktası; listeler değerle karşılaştırılır.</summary>
public sealed record SocketEntry(string Local, string Remote, string State);

/// <summary>Seçili işlemin ayrıntıları. Okunamayan alan null'dır; nedeni Errors'tadır.</summary>
public sealed class ProcessDetailsInfo
{
    public bool Exited { get; init; }
    public string? Path { get; init; }
    public DateTime? StartTime { get; init; }
    public int? ParentPid { get; init; }
    public string? ParentName { get; init; }
    public string? User { get; init; }
    public ProcessPriorityClass? Priority { get; init; }
    public int? Threads { get; init; }
    public int? Handles { get; init; }
    public long? WorkingSet { get; init; }
    public long? PrivateBytes { get; init; }
    public IReadOnlyList<SocketEntry> Connections { get; init; } = [];
    public IReadOnlyList<SocketEntry> Listening { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];
}

public static class ProcessDetails
{
    /// <summary>
    /// These are PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY, the AF_INET and AF_INET6
    /// families, 5 for TCP_TABLE_OWNER_PID_ALL, and 122 for ERROR_INSUFFICIENT_BUFFER.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int AfInet = 2, AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>İşlem bitmişse ya da PID başka bir işleme geçmişse Exited döner.</summary>
    public static ProcessDetailsInfo Read(int pid, long startTicks)
    {
        // Find returns null when the PID is gone or now belongs to a process with a different
        // start time. A stale selection therefore reports Exited and never shows another process's
        // data.
        using var p = ProcessMonitor.Find(pid, startTicks);
        if (p is null) return new ProcessDetailsInfo { Exited = true };

        var errors = new List<string>();
        string? path = null, parentName = null, user = null;
        int? parentPid = null;
        ProcessPriorityClass? priority = null;
        if (startTicks == 0) errors.Add("başlangıç zamanı alınamadı");

        using (var h = OpenProcess(QueryLimitedInformation, false, pid))
        {
            if (h.IsInvalid)
                errors.Add(Marshal.GetLastWin32Error() == 5 ? "işleme erişim reddedildi" : "işlem açılamadı");
            else
            {
                var buffer = new char[1024];
                // size goes in as the capacity of 1024 characters and comes back as the number of
                // characters written, without the terminator. A longer path makes the call fail
                // and lands in the error branch.
                int size = buffer.Length;
                if (QueryFullProcessImageNameW(h, 0, buffer, ref size)) path = new string(buffer, 0, size);
                else errors.Add("dosya yolu alınamadı");

                // Info class 0 asks for PROCESS_BASIC_INFORMATION. A return of 0 is
                // STATUS_SUCCESS, and any other status is reported as a failed parent query.
                if (NtQueryInformationProcess(h, 0, out var basic, Marshal.SizeOf<ProcessBasicInformation>(), out _) == 0)
                {
                    parentPid = (int)basic.InheritedFromUniqueProcessId;
                    try
                    {
                        using var parent = Process.GetProcessById(parentPid.Value);
                        // A parent that started after this process is a reused PID, not the parent.
                        long parentTicks = ProcessMonitor.StartTicks(parent);
                        // Example: this process started at tick 1,000 and the process now at the
                        // parent PID started at 2,000, so it cannot be the parent. ParentName then
                        // stays null while ParentPid keeps the number. If either start time is
                        // unknown, the name is accepted.
                        if (parentTicks == 0 || startTicks == 0 || parentTicks <= startTicks)
                            parentName = parent.ProcessName;
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
                }
                else errors.Add("üst işlem sorgulanamadı");

                try
                {
                    // Win32Exception derives from SystemException, so a failed OpenProcessToken
                    // lands in the same catch as a failing WindowsIdentity.
                    if (!OpenProcessToken(h, TokenQuery, out var token)) throw new Win32Exception();
                    using (token)
                    using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                        user = identity.Name;
                }
                catch (SystemException)
                {
                    errors.Add("kullanıcı bilgisi alınamadı");
                }

                // GetPriorityClass returns 0 on failure. Other values are the Win32 priority
                // constants, which ProcessPriorityClass uses as its numbers; e.g. 0x20 is Normal.
                uint cls = GetPriorityClass(h);
                if (cls != 0) priority = (ProcessPriorityClass)cls;
                else errors.Add("öncelik sınıfı alınamadı");
            }
        }

        var connections = new List<SocketEntry>();
        var listening = new List<SocketEntry>();
        // A failure in the IPv4 table skips the IPv6 read too, and rows already added stay in the
        // lists.
        try
        {
            ReadTcp(pid, AfInet, connections, listening);
            ReadTcp(pid, AfInet6, connections, listening);
        }
        catch (Win32Exception) { errors.Add("TCP tablosu alınamadı"); }

        // Threads, HandleCount and the memory properties throw InvalidOperationException once the
        // process has exited. An exit at this point therefore discards everything gathered above
        // and returns Exited.
        try
        {
            return new ProcessDetailsInfo
            {
                Path = path,
                StartTime = startTicks == 0 ? null : new DateTime(startTicks, DateTimeKind.Utc).ToLocalTime(),
                ParentPid = parentPid,
                ParentName = parentName,
                User = user,
                Priority = priority,
                Threads = p.Threads.Count,
                Handles = p.HandleCount,
                WorkingSet = p.WorkingSet64,
                PrivateBytes = p.PrivateMemorySize64,
                Connections = connections,
                Listening = listening,
                Errors = errors,
            };
        }
        catch (InvalidOperationException) { return new ProcessDetailsInfo { Exited = true }; }
    }

    /// <summary>Aynı kimlik denetimiyle öncelik sınıfını değiştirir; başarıda null, yoksa neden.</summary>
    public static string? SetPriority(int pid, long startTicks, ProcessPriorityClass priority)
    {
        // This is the same identity check as in Read, so a PID reused by another process never
        // gets the new priority.
        using var p = ProcessMonitor.Find(pid, startTicks);
        if (p is null) return ProcessMonitor.Gone;
        try
        {
            p.PriorityClass = priority;
            return null;
        }
        catch (Win32Exception ex) { return ProcessMonitor.Reason(ex); }
        catch (InvalidOperationException) { return ProcessMonitor.Gone; }
    }

    /// <summary>ProcessesTabViewModel.PriorityOptions'taki etiketlerle aynıdır.</summary>
    public static string PriorityText(ProcessPriorityClass? priority) => priority switch
    {
        ProcessPriorityClass.Idle => "Düşük",
        ProcessPriorityClass.BelowNormal => "Normalin altı",
        ProcessPriorityClass.Normal => "Normal",
        ProcessPriorityClass.AboveNormal => "Normalin üstü",
        ProcessPriorityClass.High => "Yüksek",
        ProcessPriorityClass.RealTime => "Gerçek zamanlı",
        _ => "—",
    };

    /// <summary>
    /// Adds the PID's rows of one address family's owner-PID TCP table. Rows are
    /// MIB_TCPROW_OWNER_PID (24 bytes) or MIB_TCP6ROW_OWNER_PID (56 bytes) after the count; ports
    /// are in network byte order.
    /// </summary>
    private static void ReadTcp(int pid, int family, List<SocketEntry> connections, List<SocketEntry> listening)
    {
        // The first call has no buffer and size 0, so it only reports the needed size with error
        // 122. Each later call retries with a buffer of the latest reported size. Any other
        // nonzero code is thrown and becomes one TCP error in Read.
        byte[]? table = null;
        int size = 0;
        uint rc;
        // The table can grow between the two calls, so the size is asked again until it fits.
        while ((rc = GetExtendedTcpTable(table, ref size, true, family, TcpTableOwnerPidAll, 0)) == ErrorInsufficientBuffer)
            table = new byte[size];
        if (rc != 0) throw new Win32Exception((int)rc);

        bool v6 = family == AfInet6;
        int rowSize = v6 ? 56 : 24;
        // The first 4 bytes hold the row count, and row i starts at 4 + i × rowSize. For example,
        // the third IPv4 row (i = 2) starts at byte 52.
        int count = BitConverter.ToInt32(table!, 0);
        for (int i = 0; i < count; i++)
        {
            var row = table.AsSpan(4 + i * rowSize, rowSize);
            // The owner PID sits at offset 20 in an IPv4 row and at 52 in an IPv6 row. Rows
            // belonging to other processes are skipped.
            if (BitConverter.ToInt32(row[(v6 ? 52 : 20)..]) != pid) continue;
            int state = BitConverter.ToInt32(row[(v6 ? 48 : 0)..]);
            // IPv4 rows hold state at 0, local address at 4, local port at 8, remote address at 12
            // and remote port at 16. IPv6 rows hold local address at 0–15, local scope at 16,
            // local port at 20, remote address at 24–39, remote scope at 40, remote port at 44 and
            // state at 48.
            var local = v6
                ? Endpoint(new IPAddress(row[..16], BitConverter.ToUInt32(row[16..])), row[20..])
                : Endpoint(new IPAddress(row.Slice(4, 4)), row[8..]);
            var remote = v6
                ? Endpoint(new IPAddress(row.Slice(24, 16), BitConverter.ToUInt32(row[40..])), row[44..])
                : Endpoint(new IPAddress(row.Slice(12, 4)), row[16..]);
            // MIB_TCP_STATE has TcpState's numbers.
            var entry = new SocketEntry(local, remote, (TcpState)state switch
            {
                TcpState.Listen => "Dinleniyor",
                TcpState.Established => "Kurulu",
                TcpState.Closed => "Kapalı",
                TcpState.SynSent => "SYN gönderildi",
                TcpState.SynReceived => "SYN alındı",
                TcpState.FinWait1 => "FIN bekleniyor (1)",
                TcpState.FinWait2 => "FIN bekleniyor (2)",
                TcpState.CloseWait => "Kapanış bekleniyor",
                TcpState.Closing => "Kapanıyor",
                TcpState.LastAck => "Son onay bekleniyor",
                TcpState.TimeWait => "Zaman aşımı bekleniyor",
                TcpState.DeleteTcb => "Siliniyor",
                _ => "Bilinmiyor",
            });
            ((TcpState)state == TcpState.Listen ? listening : connections).Add(entry);
        }
    }

    /// <summary>
    /// Only the first two bytes of the port field are used, high byte first, so bytes 0x01 0xBB
    /// give 443. IPEndPoint writes IPv6 endpoints as [address]:port.
    /// </summary>
    private static string Endpoint(IPAddress address, ReadOnlySpan<byte> port)
        => new IPEndPoint(address, (port[0] << 8) | port[1]).ToString();

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, int flags, [Out] char[] name, ref int size);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass,
        out ProcessBasicInformation info, int size, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetPriorityClass(SafeProcessHandle process);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[]? table, ref int size, bool order, int family, int tableClass, int reserved);
}
