/*
 * Turns pinned metric ids into display rows for a panel, and provides view-model objects for a
 * process list, a priority menu and a process detail panel. Resolve first matches fixed ids
 * against the hardware snapshot. It then sends ids with the disk prefix to ResolveDisk, and
 * finally parses numbered core, thread and fan ids through Number; an id that matches none of
 * these yields null. Disk ids come from a SHA-256 hash of model and serial. DiskNames drops any
 * key shared by several disks, so a disk id can resolve to at most one disk. ProcessRow and
 * PriorityOption raise change events only when values move, while ProcessDetailView is a fixed
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SistemIzleyici.Services;
using System.Windows.Media;

namespace SistemIzleyici.ViewModels;

/// <summary>Sabitlenebilir her metriğin anlık satıra dönüşümü.
/// Panel her yeni örnekte bunu çağırır; ölçülemeyen bir metrik "--" olarak gösterilir.</summary>
public static class PinCatalog
{
    private static readonly Brush Value = Brushes.White;
    /// <summary>
    /// Using the brush that TempBrush returns for a missing reading gives unreadable values the
    /// same color in every row.
    /// </summary>
    private static readonly Brush Unread = MainViewModel.TempBrush(null);

    /// <summary>
    /// Every key from StableDiskKey starts with this, and a disk pin id is such a key plus "|" and
    /// a field name, for example key + "|Temp".
    /// </summary>
    public const string DiskPrefix = "Disk|v2|";

    /// <summary>
    /// These builders must produce exactly what Number parses back: CoreClock(3) gives
    /// "CpuCore3Clock", which Resolve maps to index 2 of CoreClocksMhz.
    /// </summary>
    public static string CoreClock(int n) => $"CpuCore{n}Clock";
    public static string ThreadLoad(int n) => $"CpuThread{n}Load";
    public static string Fan(int n) => $"GpuFan{n}";
    public static string Disk(string diskKey, string field) => diskKey + "|" + field;

    public static PanelRow? Resolve(string id, PinSource src)
    {
        // The snapshot is read once into hw. Fixed ids still get a "--" row when it is null, while
        // numbered ids need it.
        var hw = src.Snapshot;
        switch (id)
        {
            case "Fps":
                // The row passes "9999" in the slot where Row passes its formatted maximum.
                return new PanelRow(id, "FPS", src.Fps is { } f ? Math.Round(f).ToString("0") : "--",
                    src.Fps is not null ? Value : Unread, "9999");
            case "CpuLoad": return Row(id, "CPU UTIL", hw?.CpuLoad, "0", "%", 100);
            case "CpuTemp": return TempRow(id, "CPU TEMP", hw?.CpuTemp);
            case "GpuLoad": return Row(id, "GPU UTIL", hw?.GpuLoad, "0", "%", 100);
            case "GpuTemp": return TempRow(id, "GPU TEMP", hw?.GpuTemp);
            case "RamUsed": return Row(id, "RAM UTIL", hw?.RamUsedGb, "0.0", "GB", 999.9);
            case "CpuPower": return Row(id, "CPU POWER", hw?.Cpu?.PackagePowerW, "0.0", "W", 999.9);
            // Shows the highest clock among all cores rather than any single core.
            case "CpuMaxClock": return Row(id, "CPU CLK", hw?.Cpu?.CoreClocksMhz.Max(), "0", "MHz", 9999);
            case "GpuCoreClock": return Row(id, "GPU CLK", hw?.Gpu?.CoreClockMhz, "0", "MHz", 9999);
            case "GpuMemClock": return Row(id, "GPU MEM CLK", hw?.Gpu?.MemoryClockMhz, "0", "MHz", 99999);
            // hw is tested explicitly because hw?.Gpu alone would not guard the division. VRAM is
            // converted from MB to GB, so 8192 MB becomes 8.0 GB.
            case "GpuVram": return Row(id, "VRAM", hw is null ? null : hw.Gpu?.VramUsedMb / 1024f, "0.0", "GB", 99.9);
            case "GpuHotspot": return TempRow(id, "GPU HOTSPOT", hw?.Gpu?.HotSpotTemp);
            case "GpuPower": return Row(id, "GPU POWER", hw?.Gpu?.PowerW, "0.0", "W", 999.9);
        }
        // Disk ids are checked before the snapshot null test, so disk rows resolve from src.Disks
        // even when no hardware snapshot exists.
        if (id.StartsWith(DiskPrefix, StringComparison.Ordinal))
            return ResolveDisk(id, src.Disks);
        if (hw is null) return null;
        // When Cpu is null, the comparison with a null count is false, so no row is made. Number
        // only returns values of 1 or more, so ci - 1 stays in range: "CpuCore3Clock" on an 8-core
        // list reads index 2.
        if (Number(id, "CpuCore", "Clock") is { } ci && ci <= hw.Cpu?.CoreClocksMhz.Count)
            return Row(id, $"CORE {ci} CLK", hw.Cpu.CoreClocksMhz[ci - 1], "0", "MHz", 9999);
        if (Number(id, "CpuThread", "Load") is { } ti && ti <= hw.Cpu?.ThreadLoads.Count)
            return Row(id, $"THREAD {ti} UTIL", hw.Cpu.ThreadLoads[ti - 1], "0", "%", 100);
        // The empty suffix lets "GpuFan2" parse as 2. RPM is shown when the fan reports it;
        // otherwise its percent is shown.
        if (Number(id, "GpuFan", "") is { } gi && gi <= hw.Gpu?.Fans.Count)
        {
            var fan = hw.Gpu.Fans[gi - 1];
            return fan.Rpm is null
                ? Row(id, $"GPU FAN {gi}", fan.Percent, "0", "%", 100)
                : Row(id, $"GPU FAN {gi}", fan.Rpm, "0", "RPM", 9999);
        }
        // Reached for unknown ids and for indexes beyond the current core, thread or fan counts.
        return null;
    }

    /// <summary>Disklerin görünen adlarını (tür ve sıra) ve, benzersizse, kimliklerle aynı türetmeyle
    /// çıkarılan kararlı anahtarlarını verir.</summary>
    public static IReadOnlyList<(string? StableKey, string Name)> DiskNames(IReadOnlyList<DiskInfo> disks)
    {
        // A USB disk is labelled USB whatever its kind.
        var kinds = disks.Select(d => d.IsUsb ? "USB" : d.Kind switch
        {
            DiskKind.NVMe => "NVME",
            DiskKind.SataSsd or DiskKind.Ssd => "SSD",
            DiskKind.Hdd => "HDD",
            _ => "DISK",
        }).ToList();
        var stable = disks.Select(StableDiskKey).ToList();
        var names = new List<(string? StableKey, string Name)>(disks.Count);
        for (int i = 0; i < disks.Count; i++)
        {
            // A kind is numbered only when it repeats, in list order. Kinds [NVME, SSD, NVME] give
            // "NVME 1", "SSD", "NVME 2".
            int siblings = kinds.Take(i).Count(k => k == kinds[i]);
            string name = kinds.Count(k => k == kinds[i]) > 1 ? $"{kinds[i]} {siblings + 1}" : kinds[i];
            string? key = stable[i];
            // If two disks hash to the same key, both get null, so neither can be pinned or
            // resolved.
            names.Add((key is not null && stable.Count(k => k == key) == 1 ? key : null, name));
        }
        return names;
    }

    private static string? StableDiskKey(DiskInfo disk)
    {
        // A disk without a serial number gets no key and cannot be pinned.
        if (string.IsNullOrWhiteSpace(disk.SerialNumber))
            return null;

        // Trimming and upper-casing make the key ignore case and padding. The "\0" separator keeps
        // "AB"+"C" apart from "A"+"BC".
        string raw = disk.Model.Trim().ToUpperInvariant() + "\0" + disk.SerialNumber.Trim().ToUpperInvariant();
        return DiskPrefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
    }

    private static PanelRow? ResolveDisk(string id, IReadOnlyList<DiskInfo>? disks)
    {
        if (disks is null) return null;
        var names = DiskNames(disks);
        for (int i = 0; i < disks.Count; i++)
        {
            var (key, name) = names[i];
            // The trailing "|" both ends the key match and marks where the field name begins.
            if (key is null || !id.StartsWith(key + "|", StringComparison.Ordinal))
                continue;

            var d = disks[i];
            // For key + "|Temp" this yields "Temp". An unknown field falls to the default case and
            // returns null.
            string field = id[(key.Length + 1)..];
            switch (field)
            {
                case "Temp": return TempRow(id, name + " TEMP", d.Temperature);
                case "Life": return Row(id, name + " LIFE", d.LifePercent, "0", "%", 100);
                // Gigabytes are divided by 1000 into decimal terabytes, so 2500 GB shows as "2.50
                // TB".
                case "Written": return Row(id, name + " WRITTEN", d.HostWritesGb / 1000d, "0.00", "TB", 9999.99);
                case "Read": return Row(id, name + " READ", d.HostReadsGb / 1000d, "0.00", "TB", 9999.99);
                case "Hours": return Row(id, name + " HOURS", d.PowerOnHours, "N0", "h", 999999);
                default: return null;
            }
        }

        // Disk şu an takılı değilse satır boş kalır; disk bağlanınca geri gelir.
        return null;
    }

    // "CpuCore3Clock" → prefix "CpuCore", suffix "Clock" → 3. Sondaki "" (GpuFan) da geçerli suffix'tir.
    private static int? Number(string id, string prefix, string suffix)
    {
        // The text between prefix and suffix must parse as an integer of at least 1.
        // "CpuCoreClock" leaves an empty span, fails to parse and returns null.
        if (!id.StartsWith(prefix, StringComparison.Ordinal) || !id.EndsWith(suffix, StringComparison.Ordinal))
            return null;

        return int.TryParse(id.AsSpan(prefix.Length, id.Length - prefix.Length - suffix.Length), out int n) && n >= 1 ? n : null;
    }

    /// <summary>
    /// A missing value shows "--" with the unread brush. The maximum uses the same format and unit,
    /// so 999.9 with "0.0" gives "999.9 GB".
    /// </summary>
    private static PanelRow Row(string id, string label, double? value, string format, string unit, double max)
        => new(id, label, value is { } v ? v.ToString(format) + " " + unit : "--",
            value is not null ? Value : Unread, max.ToString(format) + " " + unit);

    /// <summary>Sıcaklık satırı; rengi sıcaklığa göre belirlenir.</summary>
    private static PanelRow TempRow(string id, string label, double? temp)
        => new(id, label, temp is { } t ? $"{t:0.0} °C" : "--", MainViewModel.TempBrush((float?)temp), $"{100d:0.0} °C");
}

/// <summary>Tüm işlemler ekranının bir satırı. Ad/PID sabit (kimlik); örneklemeden gelen
/// değişen alanlar INotifyPropertyChanged ile bildirilir.</summary>
public sealed class ProcessRow : System.ComponentModel.INotifyPropertyChanged
{
    public ProcessRow(int pid, long startTicks, string name) { Pid = pid; StartTicks = startTicks; Name = name; }
    public int Pid { get; }
    /// <summary>Başlangıç zamanı damgası.</summary>
    public long StartTicks { get; }
    public string Name { get; }
    /// <summary>
    /// These three values change only through Update.
    /// </summary>
    public double Cpu { get; private set; }
    public long Memory { get; private set; }
    public int Threads { get; private set; }

    /// <summary>0.05'in altındaki değer "0" gösterilir; 10'un altı bir ondalıkla.</summary>
    public string CpuText => Cpu < 0.05 ? "0" : Cpu.ToString(Cpu < 10 ? "0.0" : "0");
    public string MemoryText => Services.NetworkMonitor.FormatBytes(Memory);

    public void Update(Services.ProcessSample s)
    {
        // CPU 0.05'ten az değiştiyse, bellek ve iş parçacığı sayısı aynıysa bildirim yapılmaz.
        if (Math.Abs(Cpu - s.CpuPercent) < 0.05
            && Memory == s.MemoryBytes
            && Threads == s.Threads) return;

        Cpu = s.CpuPercent;
        Memory = s.MemoryBytes;
        Threads = s.Threads;
        // An empty property name tells bindings that every property changed, which also refreshes
        // the derived CpuText and MemoryText.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Öncelik menüsü seçeneği — mevcut öncelik sınıfıyla eşleşen girdide IsCurrent true olur.</summary>
public sealed class PriorityOption : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isCurrent;
    public PriorityOption(string label, System.Diagnostics.ProcessPriorityClass value) { Label = label; Value = value; }
    public string Label { get; }
    public System.Diagnostics.ProcessPriorityClass Value { get; }
    public bool IsCurrent
    {
        get => _isCurrent;
        // The equality check stops the menu from being notified when the value has not changed.
        set { if (_isCurrent == value) return; _isCurrent = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCurrent))); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>İşlem ayrıntı panelinin görünümü. Okunamayan alanlar "—" gösterilir; bağlantı listeleri
/// önceki görünümdekiyle aynıysa önceki liste örneği korunur.</summary>
public sealed class ProcessDetailView
{
    private const string None = "—";

    public ProcessDetailView(ProcessRow row, Services.ProcessDetailsInfo info, ProcessDetailView? previous)
    {
        Name = row.Name;
        Pid = row.Pid.ToString();

        // RawPath keeps null when the path is unknown, while Path substitutes the dash for
        // display.
        RawPath = info.Path;
        Path = info.Path ?? None;
        Start = info.StartTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? None;
        // Uptime is measured once, against DateTime.Now at construction, and does not advance
        // afterwards.
        Uptime = info.StartTime is { } t ? FormatUptime(DateTime.Now - t) : None;
        // The parent PID is still shown when its name is unknown, for example "— (PID 4)".
        Parent = info.ParentPid is { } pp ? $"{info.ParentName ?? None} (PID {pp})" : None;
        User = info.User ?? None;
        Priority = info.Priority;
        PriorityText = SistemIzleyici.Services.ProcessDetails.PriorityText(info.Priority);

        Threads = info.Threads?.ToString() ?? None;
        Handles = info.Handles?.ToString() ?? None;
        WorkingSet = info.WorkingSet is { } w ? Services.NetworkMonitor.FormatBytes(w) : None;
        PrivateBytes = info.PrivateBytes is { } pr ? Services.NetworkMonitor.FormatBytes(pr) : None;

        // SequenceEqual compares the lists element by element. When they are equal, the previous
        // instance is kept, so a binding sees the same reference.
        Connections = previous is not null && previous.Connections.SequenceEqual(info.Connections)
            ? previous.Connections : info.Connections;
        Listening = previous is not null && previous.Listening.SequenceEqual(info.Listening)
            ? previous.Listening : info.Listening;
        // Sayı her zaman gösterilen listeyle aynıdır.
        ConnectionsTitle = $"Açık TCP bağlantıları ({info.Connections.Count})";
        ListeningTitle = $"Dinlenen portlar ({info.Listening.Count})";

        // Okunamayan alanların nedenleri tek satırda gösterilir.
        Note = info.Errors.Count == 0 ? "" : "Bazı bilgiler okunamadı: " + string.Join(" · ", info.Errors.Distinct());
    }

    public string Name { get; }
    public string Pid { get; }
    public string? RawPath { get; }
    public string Path { get; }
    public string Start { get; }
    public string Uptime { get; }
    public string Parent { get; }
    public string User { get; }
    public System.Diagnostics.ProcessPriorityClass? Priority { get; }
    public string PriorityText { get; }
    public string Threads { get; }
    public string Handles { get; }
    public string WorkingSet { get; }
    public string PrivateBytes { get; }
    public IReadOnlyList<SistemIzleyici.Services.SocketEntry> Connections { get; }
    public IReadOnlyList<SistemIzleyici.Services.SocketEntry> Listening { get; }
    public string ConnectionsTitle { get; }
    public string ListeningTitle { get; }
    public string Note { get; }

    /// <summary>Negatif süre sıfır sayılır.</summary>
    private static string FormatUptime(TimeSpan t)
    {
        // Examples: 1 day 2 h 5 min gives "1 g 2 sa 5 dk", and 90 seconds gives "1 dk 30 sn".
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} g {t.Hours} sa {t.Minutes} dk";
        if (t.TotalHours >= 1) return $"{t.Hours} sa {t.Minutes} dk";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} dk {t.Seconds} sn";
        return $"{t.Seconds} sn";
    }
}
