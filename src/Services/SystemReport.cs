/*
 * Builds a plain-text system report, together with a short SystemReportData summary. Its sources
 * are the hardware snapshot, disk list and network totals passed in, plus registry, SMBIOS and
 * memory-module reads done here. Text is appended section by section through Section and Row. Row
 * skips blank values, so a missing field leaves no line. The motherboard and memory reads are each
 * caught, so a failure turns only that section into a status line. The registry helpers fall back
 * or skip on access errors.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using SistemIzleyici.Models;
using SistemIzleyici.ViewModels;

namespace SistemIzleyici.Services;

/// <summary>
/// "Sistemin evrakı": donanımın ve Windows kurulumunun ilk bakışta okunan özeti —
/// destek talebine ya da bir soruya yapıştırılabilen düz metin. Alanlar kayıt defteri ve
/// SMBIOS'tan gelir; biri yoksa o satır yazılmaz, bir bölüm okunamazsa yalnız o bölüm
/// durum satırına düşer.
///
/// CPU/GPU adı ve VRAM, nöbetçinin okuduğu <see cref="HardwareSnapshot"/>'tan: Diskler'in
/// "Donanım" dünyasıyla aynı kaynak, iki farklı parça adı yapışmasın.
/// </summary>
public static class SystemReport
{
    /// <summary>
    /// Ekran kartı sürücüsü bu kadar günden eskiyse raporda güncelleme notu çıkar.
    /// </summary>
    public const int DriverAgeWarningDays = 180;

    // Görüntü bağdaştırıcıları sınıfının kayıt anahtarı; sürücü tarihi buradaki
    // altanahtarlarda durur.
    private const string DisplayClass =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Returns the summary strings alongside the full text; the board, BIOS, memory, CPU, GPU and
    /// driver values fall back to "—" when their source is missing.
    /// </summary>
    public static SystemReportData Build(
        HardwareSnapshot? snapshot, IReadOnlyList<DiskInfo> disks, NetworkTotals? network)
    {
        var b = new StringBuilder();
        // ToString(3) keeps major.minor.build; "?" when no version is present.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        b.AppendLine($"Sistem İzleyici {version} — sistem raporu ({DateTime.Now:yyyy-MM-dd HH:mm})");
        b.AppendLine(new string('=', 56));

        // Windows
        var windows = WindowsVersion();
        // TickCount64 counts milliseconds since boot; 90,061,000 ms gives "1 gün 1 sa 1 dk".
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        Section(b, "Windows");
        Row(b, "Sürüm", windows);
        Row(b, "Mimari", Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit");
        Row(b, "Açık kalma süresi",
            $"{(int)uptime.TotalDays} gün {uptime.Hours} sa {uptime.Minutes} dk");

        // CPU — çekirdek/iş parçacığı sayısı ve taban hız.
        var cpu = snapshot?.CpuName ?? "—";
        Section(b, "İşlemci");
        Row(b, "Model", cpu);
        Row(b, "Çekirdek / iş parçacığı",
            $"{SystemInfo.PhysicalCoreCount()?.ToString() ?? "?"} / {SystemInfo.ThreadCount()}");
        Row(b, "Temel hız", SystemInfo.BaseClockMhz() is { } mhz ? $"{mhz} MHz" : null);

        // GPU — sürücü tarihi HardwareSnapshot'ta yok; raporda bir kez okunuyor.
        var gpu = snapshot?.GpuName ?? "—";
        // Without a snapshot no lookup runs, so the driver stays "—" and no note is produced.
        var driverHit = snapshot is not null ? GpuDriver(snapshot.GpuName) : (version: null, date: default(DateTime?));
        var driver = driverHit.version ?? "—";
        string? gpuNote = null;
        if (driverHit.date is { } d)
        {
            driver += $" · {d:dd.MM.yyyy}";
            // Age in whole days from date parts only; the note divides by 30, so 200 days reads as
            // "6 aylık".
            var age = (int)(DateTime.Today - d.Date).TotalDays;
            if (age > DriverAgeWarningDays)
                gpuNote = $"Ekran kartı sürücüsü {age / 30} aylık; üreticinin sitesinden güncellemeyi düşünün.";
        }
        Section(b, "Ekran kartı");
        Row(b, "Model", gpu);
        // Megabytes are divided by 1024 and formatted "0.#" in the current culture, so 8192 gives
        // "8 GB" and 1536 gives "1.5 GB" or "1,5 GB".
        Row(b, "VRAM", snapshot?.Gpu?.VramTotalMb is { } vram ? $"{vram / 1024f:0.#} GB" : null);
        Row(b, "Sürücü", driver);
        if (gpuNote is not null) Row(b, "Not", gpuNote);

        // Anakart + BIOS — SMBIOS'un "üretici kendi anlatısı"; boşsa o satır düşer.
        var board = "—"; var bios = "—";
        try
        {
            var mb = MotherboardInfo.Read();
            // Join avoids doubling the maker, so maker "X" with product "X B550" gives "X B550".
            board = Join(mb.BoardManufacturer, mb.BoardProduct) ?? "—";
            // OfType<string> drops null parts; if all are null the joined string is empty and
            // becomes "—".
            bios = string.Join(" · ", new[] { mb.BiosVendor, mb.BiosVersion, mb.BiosDate }.OfType<string>());
            if (bios.Length == 0) bios = "—";
            Section(b, "Anakart");
            Row(b, "Model", board);
            Row(b, "Revizyon", mb.BoardVersion);
            Row(b, "Sistem", Join(mb.SystemManufacturer, mb.SystemProduct));
            Row(b, "BIOS", bios);
        }
        catch (Exception)
        {
            Section(b, "Anakart");
            Row(b, "Durum", "SMBIOS okunamadı");
        }

        // Bellek
        var memory = "—";
        try
        {
            var hw = MemoryMonitor.ReadHardware();
            // The installed size is preferred; the usable size is the fallback.
            var totalBytes = hw.InstalledBytes ?? hw.UsableBytes;
            // Modules with size 0 are empty slots: they are neither counted nor listed.
            var modules = hw.Modules.Where(m => m.SizeBytes > 0).ToList();
            // Configured speed wins over rated speed; the speed is shown only when all modules
            // report one single value.
            var speeds = modules.Select(m => m.ConfiguredSpeedMts ?? m.SpeedMts)
                                    .OfType<int>().Distinct().ToList();
            // The type is taken from the first module that reports one.
            var kind = modules.Select(m => m.Type).OfType<string>().FirstOrDefault() ?? "";
            // Two 16 GiB DDR4 modules at 3200 give "32 GB DDR4 3200 MT/s (2 modül)"; Trim removes
            // the trailing space when no type is known.
            memory = $"{totalBytes / 1024.0 / 1024 / 1024:0.#} GB {kind}".Trim()
                   + (speeds.Count == 1 ? $" {speeds[0]} MT/s" : "")
                   + (modules.Count > 0 ? $" ({modules.Count} modül)" : "");
            Section(b, "Bellek");
            Row(b, "Toplam", memory);
            Row(b, "Yuva", hw.SlotCount is { } slots ? $"{modules.Count} / {slots} dolu" : null);
            foreach (var m in modules)
            {
                var size = $"{m.SizeBytes / 1024.0 / 1024 / 1024:0.#} GB";
                var speed = (m.ConfiguredSpeedMts ?? m.SpeedMts) is { } mt ? $"{mt} MT/s" : "";
                // A blank bank or one already inside the locator leaves the locator alone;
                // otherwise bank "BANK 0" and locator "DIMM_A1" give "BANK 0 DIMM_A1".
                var slot = string.IsNullOrWhiteSpace(m.Bank) || m.Locator.Contains(m.Bank, StringComparison.OrdinalIgnoreCase)
                    ? m.Locator
                    : m.Bank.Trim() + " " + m.Locator;
                Row(b, slot, string.Join(" · ", new[] { size, m.Type, speed, m.Manufacturer, m.PartNumber?.Trim() }
                    .Where(x => !string.IsNullOrWhiteSpace(x))));
            }
        }
        catch (Exception)
        {
            Section(b, "Bellek");
            Row(b, "Durum", "Bellek modülleri okunamadı");
        }

        // Diskler — zaten okunmuş olandan; her disk için tür, kapasite, ömür ve sıcaklık.
        Section(b, "Diskler");
        // An empty or null list gets a status line, whose text depends on whether the process is
        // elevated.
        if (disks is { Count: > 0 })
            foreach (var dk in disks)
            {
                // Decimal gigabytes with no fraction, so 1,000,204,886,016 bytes gives "1000 GB".
                var cap = dk.CapacityBytes is { } cb ? $"{cb / 1e9:0} GB" : "?";
                var life = dk.LifePercent is { } l ? $"ömür %{l}" : "";
                var temp = dk.Temperature is { } tp ? $"{tp} °C" : "";
                Row(b, dk.Model, string.Join(" · ", new[] { dk.Kind.ToString(), cap, life, temp }.Where(x => x.Length > 0)));
            }
        else
            Row(b, "Durum", DiskMonitor.IsElevated()
                ? "Diskler sekmesi açılınca okunur"
                : "Disk ayrıntıları için yönetici izni gerekli");

        // Ağ — WAN Miniport sanal bağdaştırıcıları listelenmez.
        if (network?.Adapters is { Count: > 0 } adapters)
        {
            Section(b, "Ağ");
            // The section header is written even if every adapter is a filtered WAN Miniport.
            foreach (var a in adapters.Where(a => !a.Description.StartsWith("WAN Miniport", StringComparison.OrdinalIgnoreCase)))
            {
                // 2,500,000,000 bit/s gives "2.5 Gbit/sn" and 100,000,000 gives "100 Mbit/sn"; a
                // zero or negative speed adds nothing.
                var speed = a.SpeedBitsPerSec >= 1_000_000_000 ? $"{a.SpeedBitsPerSec / 1e9:0.#} Gbit/sn"
                          : a.SpeedBitsPerSec > 0 ? $"{a.SpeedBitsPerSec / 1e6:0} Mbit/sn" : "";
                Row(b, a.Type, string.Join(" · ", new[] { a.Description, speed }.Where(x => x.Length > 0)));
            }
        }

        return new SystemReportData(windows, cpu, gpu, driver, gpuNote, board, bios, memory, b.ToString());
    }

    /// <summary>
    /// <c>CurrentVersion\ProductName</c> Windows 11'de de "Windows 10" diyor; yapı numarası
    /// 22000 ve üstüyse Windows 11 yazılır.
    /// </summary>
    public static string WindowsVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string ?? "Windows";
            var display = key?.GetValue("DisplayVersion") as string;
            var build = key?.GetValue("CurrentBuild") as string;
            var ubr = key?.GetValue("UBR") as int?;
            // "Windows 10 Pro" with build "22631", DisplayVersion "23H2" and UBR 3007 gives
            // "Windows 11 Pro 23H2 (yapı 22631.3007)".
            if (int.TryParse(build, out var n) && n >= 22000) product = product.Replace("Windows 10", "Windows 11");
            var tail = build is null ? "" : $" (yapı {build}" + (ubr is { } u ? $".{u}" : "") + ")";
            return $"{product}{(display is not null ? " " + display : "")}{tail}";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Only access errors fall back to the runtime's OS string; other exceptions reach the
            // caller.
            return Environment.OSVersion.VersionString;
        }
    }

    /// <summary>
    /// Sürücü sürümü <see cref="SystemInfo"/>'dan, tarih görüntü bağdaştırıcıları sınıfının
    /// kayıt altanahtarlarından: <c>DriverDesc</c>'i kartın adıyla aynı olan ilk altanahtarın
    /// <c>DriverDate</c> değeri okunur.
    /// </summary>
    public static (string? version, DateTime? date) GpuDriver(string gpuName)
    {
        // The version is read whatever happens below; the registry supplies only the date.
        var version = SystemInfo.GpuDriverVersion(gpuName);
        DateTime? date = null;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(DisplayClass);
            foreach (var sub in root?.GetSubKeyNames() ?? Array.Empty<string>())
                try
                {
                    using var key = root!.OpenSubKey(sub);
                    // The match is exact and case-sensitive; the first match ends the search even
                    // when its date does not parse.
                    if (key?.GetValue("DriverDesc") is not string desc || desc != gpuName) continue;
                    // Accepts month-day-year, with or without leading zeros, parsed with the
                    // invariant culture.
                    if (key.GetValue("DriverDate") is string s && DateTime.TryParseExact(
                            s, ["M-d-yyyy", "MM-dd-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        date = dt;
                    break;
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        return (version, date);
    }

    private static void Section(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine($"[{title}]");
    }

    private static void Row(StringBuilder sb, string label, string? value)
    {
        // Values are indented two spaces, with the label padded to 24 columns so the values line
        // up.
        if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine($"  {label,-24} {value}");
    }

    /// <summary>
    /// A null side returns the other side, and both null gives null; when b already starts with a,
    /// ignoring case, b alone is returned.
    /// </summary>
    private static string? Join(string? a, string? b) =>
        a is null ? b : b is null ? a : b.StartsWith(a, StringComparison.OrdinalIgnoreCase) ? b : $"{a} {b}";
}
