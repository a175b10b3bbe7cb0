/*
 * Gathers memory figures for the memory tab from three sources: GlobalMemoryStatusEx and
 * GetPerformanceInfo for physical and commit totals, performance counters held open by the
 * instance for page lists and page-file use, and SMBIOS tables for slots and modules. The static
 * methods need no instance. TopProcesses groups processes by name, ReadHardware decodes SMBIOS
 * type 16 and 17 structures, and TrimWorkingSets empties working sets and measures the drop with a
 * second enumeration. A counter that cannot be created stays null, and its reading then comes back
 * null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SistemIzleyici.Services;

public sealed record TrimResult(long FreedBytes, int Trimmed, int Skipped);

/// <summary>
/// Bellek sekmesinin okumaları. Değiştirilmiş/bekleme/boş listeleri ve sayfa dosyası kullanımı
/// performans sayaçlarından gelir; sayaçlar örnekte tutulur (Dispose onları kapatır).
/// </summary>
public sealed class MemoryMonitor : IDisposable
{
    private readonly PerformanceCounter? _modified = Counter("Memory", "Modified Page List Bytes");
    private readonly PerformanceCounter?[] _standby =
    [
        Counter("Memory", "Standby Cache Core Bytes"),
        Counter("Memory", "Standby Cache Normal Priority Bytes"),
        Counter("Memory", "Standby Cache Reserve Bytes"),
    ];
    private readonly PerformanceCounter? _free = Counter("Memory", "Free & Zero Page List Bytes");
    /// <summary>
    /// "_Total" picks the instance summing every page file. The memory counters above use the empty
    /// instance name.
    /// </summary>
    private readonly PerformanceCounter? _pageFile = Counter("Paging File", "% Usage", "_Total");

    public MemoryUsage ReadUsage()
    {
        var status = Status();
        ulong? committed = null, limit = null, paged = null, nonPaged = null;
        var info = new PerformanceInformation { Size = (uint)Marshal.SizeOf<PerformanceInformation>() };
        // When GetPerformanceInfo fails, committed, limit, paged and non-paged all stay null.
        // Example: a page size of 4096 and a CommitTotal of 2,000,000 pages give 8,192,000,000
        // bytes.
        if (GetPerformanceInfo(ref info, info.Size))
        {
            // Sayfa cinsinden gelir.
            var page = (ulong)info.PageSize;
            (committed, limit) = ((ulong)info.CommitTotal * page, (ulong)info.CommitLimit * page);
            (paged, nonPaged) = ((ulong)info.KernelPaged * page, (ulong)info.KernelNonpaged * page);
        }
        // Bekleme listesi üç önceliğin toplamı; biri okunamazsa null.
        var standby = _standby.Select(Raw).Aggregate((ulong?)0, (sum, v) => sum + v);
        // Status throws when GlobalMemoryStatusEx fails, so ReadUsage fails as a whole in that
        // case, while every other figure just degrades to null.
        return new MemoryUsage(status.TotalPhys, status.AvailPhys,
            Raw(_modified), standby, Raw(_free),
            committed, limit, paged, nonPaged, Percent(_pageFile));
    }

    /// <summary>Adına göre gruplanmış işlemler, çalışma kümesi en büyük olan önce.</summary>
    public static IReadOnlyList<MemoryProcessGroup> TopProcesses(int count)
    {
        var rows = new List<(string Name, long WorkingSet, long Private)>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // Okunurken kapanan işlem atlanır.
                try { rows.Add((p.ProcessName, p.WorkingSet64, p.PrivateMemorySize64)); }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            }
        // Processes sharing a name become one row. Three instances of one program give Count 3,
        // with their working sets and private bytes summed. Sorting by the summed working set
        // happens before Take.
        return rows.GroupBy(r => r.Name)
            .Select(g => new MemoryProcessGroup(g.Key, g.Count(), g.Sum(r => r.WorkingSet), g.Sum(r => r.Private)))
            .OrderByDescending(g => g.WorkingSetBytes).Take(count).ToList();
    }

    /// <summary>Takılı bellek, kullanılabilir bellek ve SMBIOS Tip 16/17'den yuvalar ve modüller.</summary>
    public static MemoryHardware ReadHardware()
    {
        ulong? installed = GetPhysicallyInstalledSystemMemory(out var kb) ? kb * 1024 : null;
        IReadOnlyList<SmbiosStructure> smbios;
        // SMBIOS okunamazsa modül listesi boş kalır; sekme bunu ayrıca bildirir.
        try { smbios = Smbios.Read(); }
        catch (Win32Exception) { smbios = []; }

        // Tip 16: yalnız sistem belleği dizileri (kullanım 0x03). Kapasite KB; 0x80000000 ise
        // bayt cinsinden 0x0F'teki QWORD'dedir. Tip 17 modülleri bu dizilere bağlı olanlardır.
        var arrays = smbios.Where(s => s.Type == 16 && s.Byte(5) == 0x03).ToList();
        ulong? max = null;
        int? slots = null;
        foreach (var a in arrays)
        {
            // Example: a maximum of 0x04000000 KB gives 67,108,864 × 1024 bytes, or 64 GiB. The
            // value 0x80000000 switches to the extended 64-bit byte field instead.
            var capacity = DWord(a, 7) == 0x80000000 ? QWord(a, 0x0F) : DWord(a, 7) * 1024UL;
            max = capacity is null ? max : (max ?? 0) + capacity;
            slots = a.Word(0x0D) is { } n ? (slots ?? 0) + n : slots;
        }
        // Word 2 is each structure's own handle from the SMBIOS header. Type 17 stores its parent
        // array's handle at offset 4, so modules of arrays not used as system memory are left out.
        var handles = arrays.Select(a => a.Word(2)).ToHashSet();
        var modules = smbios.Where(s => s.Type == 17 && handles.Contains(s.Word(4))).Select(Module).ToList();
        return new MemoryHardware(installed, Status().TotalPhys, max, slots, modules);
    }

    /// <summary>Açılabilen her işlemin çalışma kümesini boşaltır (EmptyWorkingSet).</summary>
    public static TrimResult TrimWorkingSets()
    {
        var before = new Dictionary<int, long>();
        var skipped = 0;
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // EmptyWorkingSet needs both rights. A process that refuses either, or has already
                // exited, yields 0 and is counted as skipped.
                var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessSetQuota, false, p.Id);
                if (handle == 0) { skipped++; continue; }
                // The baseline is the working-set figure from this enumeration. Only trimmed PIDs
                // get one, which limits what the second pass counts.
                if (EmptyWorkingSet(handle)) before[p.Id] = p.WorkingSet64;
                else skipped++;
                CloseHandle(handle);
            }
        // Kazanç, kırpılan işlemlerin çalışma kümelerindeki düşüşün toplamı.
        long freed = 0;
        // A fresh enumeration supplies the after values. A trimmed process that exited meanwhile
        // is absent and adds nothing, and one that grew past its baseline adds a negative amount.
        foreach (var p in Process.GetProcesses())
            using (p)
                if (before.TryGetValue(p.Id, out var ws)) freed += ws - p.WorkingSet64;
        return new TrimResult(freed, before.Count, skipped);
    }

    /// <summary>
    /// Example for the size word: 0x4000 has bit 15 clear, so it means 16,384 MB, or 16 GiB. 0x8200
    /// has bit 15 set, so 0x200 means 512 KB. For 0x7FFF, the top bit of the extended DWORD is
    /// masked off before scaling by MB.
    /// </summary>
    private static MemoryModule Module(SmbiosStructure s)
    {
        // Boyut (0x0C): 0 boş yuva, 0xFFFF bilinmiyor, 0x7FFF ise MB cinsinden 0x1C'deki DWORD;
        // 15. bit KB, yoksa MB.
        var size = (s.Word(0x0C) ?? 0) switch
        {
            0 or 0xFFFF => 0UL,
            0x7FFF => ((DWord(s, 0x1C) ?? 0) & 0x7FFFFFFF) * 1024UL * 1024,
            var w when (w & 0x8000) != 0 => (w & 0x7FFFUL) * 1024,
            var w => w * 1024UL * 1024,
        };
        // Okunamayan tür, biçim, üretici ve parça no null kalır; okuyanlar "—" yazar.
        return new MemoryModule(s.String(0x10) ?? "", s.String(0x11) ?? "", size,
            TypeName(s.Byte(0x12))!, FormFactor(s.Byte(0x0E))!,
            Speed(s, 0x15, 0x54), Speed(s, 0x20, 0x58),
            s.String(0x17)!, s.String(0x1A)!, s.Word(0x26) is { } mv and > 0 ? mv : null);
    }

    // Hız MT/s; 0 bilinmiyor, 0xFFFF ise asıl değer uzatılmış alandaki DWORD'dedir.
    private static int? Speed(SmbiosStructure s, int offset, int extended) => (s.Word(offset) ?? 0) switch
    {
        0 => null,
        0xFFFF => DWord(s, extended) is { } e and > 0 ? (int)e : null,
        var w => w,
    };

    private static string? TypeName(byte? type) => type switch
    {
        0x0F => "SDRAM", 0x12 => "DDR", 0x13 => "DDR2", 0x18 => "DDR3", 0x1A => "DDR4", 0x22 => "DDR5",
        0x1B => "LPDDR", 0x1C => "LPDDR2", 0x1D => "LPDDR3", 0x1E => "LPDDR4", 0x23 => "LPDDR5",
        _ => null,
    };

    private static string? FormFactor(byte? code) => code switch
    {
        0x09 => "DIMM", 0x0D => "SODIMM", 0x0F => "FB-DIMM", _ => null,
    };

    /// <summary>
    /// Joins the word at offset (low half) with the word two bytes later (high half), e.g. 0x0000
    /// and 0x0004 give 0x00040000. The result is null if either is unreadable; QWord does the same
    /// with two DWORDs.
    /// </summary>
    private static uint? DWord(SmbiosStructure s, int offset) =>
        s.Word(offset) is { } lo && s.Word(offset + 2) is { } hi ? (uint)(hi << 16 | lo) : null;

    private static ulong? QWord(SmbiosStructure s, int offset) =>
        DWord(s, offset) is { } lo && DWord(s, offset + 4) is { } hi ? (ulong)hi << 32 | lo : null;

    /// <summary>
    /// Counters are opened read-only. Any exception while constructing one returns null, so the
    /// matching field keeps that null for the instance's lifetime.
    /// </summary>
    private static PerformanceCounter? Counter(string category, string name, string instance = "")
    {
        // Sayaç yoksa (ya da okunamıyorsa) o değer null kalır.
        try { return new PerformanceCounter(category, name, instance, readOnly: true); }
        catch (Exception) { return null; }
    }

    private static ulong? Raw(PerformanceCounter? c)
    {
        try { return c is null ? null : (ulong)c.RawValue; }
        catch (Exception) { return null; }
    }

    private static double? Percent(PerformanceCounter? c)
    {
        try { return c?.NextValue(); }
        catch (Exception) { return null; }
    }

    private static MemoryStatusEx Status()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new Win32Exception();
        return status;
    }

    public void Dispose()
    {
        foreach (var c in _standby.Append(_modified).Append(_free).Append(_pageFile)) c?.Dispose();
    }

    private const uint ProcessSetQuota = 0x0100, ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// Mirrors MEMORYSTATUSEX field by field. The order and widths must stay as they are for the
    /// marshalled struct to line up, and Length must be set before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public uint Size;
        /// <summary>
        /// These are SIZE_T values, most of them counts of pages. nuint makes them match the
        /// pointer width in both 32- and 64-bit processes.
        /// </summary>
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
            SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(ref PerformanceInformation info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKilobytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
