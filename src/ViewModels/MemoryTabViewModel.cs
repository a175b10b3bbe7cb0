using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>RAM modülü tablosu (SMBIOS).</summary>
public sealed record MemoryModuleRow(string Title, string Capacity, string Type, string Speed,
    string ConfiguredSpeed, string Manufacturer, string PartNumber, string Voltage,
    bool IsEmpty);

/// <summary>Bellek tüketen process tablosu.</summary>
public sealed record MemoryProcessRow(string Name, string WorkingSet, string Private);

/// <summary>
/// Bellek sekmesi: fiziksel belleğin durumu (kullanım/önbellek/yığılma/boş
/// dökümü, havuzlar, sayfa dosyası), donanım özeti (toplam, yuvalar, modüller)
/// ve işlemlerin çalışma kümelerini boşaltma.
/// </summary>
public sealed class MemoryTabViewModel : TabViewModelBase, IDisposable
{
    private static readonly TimeSpan ReadInterval = TimeSpan.FromSeconds(2);

    private readonly MemoryMonitor _monitor = new();
    private bool _reading;
    private bool _hardwareRequested;
    private bool _disposed;
    private DateTime _lastRead = DateTime.MinValue;

    public MemoryTabViewModel(PinBoard pins) : base(pins)
    {
        TrimCommand = new RelayCommand(_ => Trim(), _ => !IsTrimming);
    }

    // ---- Anlık durum ----
    public string InUse { get; private set; } = "—";
    /// <summary>Kullanımın toplama göre yüzdesi (çubuk için).</summary>
    public double InUsePercent { get; private set; }
    public string InUseDetail { get; private set; } = "";
    public string Available { get; private set; } = "—";
    public string Cached { get; private set; } = "—";
    public string Committed { get; private set; } = "—";
    public string Modified { get; private set; } = "—";
    public string Standby { get; private set; } = "—";
    public string Free { get; private set; } = "—";
    public string PagedPool { get; private set; } = "—";
    public string NonPagedPool { get; private set; } = "—";
    public string PageFile { get; private set; } = "—";
    public IReadOnlyList<MemoryProcessRow> TopProcesses { get; private set; } =
        System.Array.Empty<MemoryProcessRow>();

    // ---- Donanım ----
    public string Installed { get; private set; } = "—";
    public string Usable { get; private set; } = "—";
    public string Reserved { get; private set; } = "—";
    public string Slots { get; private set; } = "—";
    public string MaxCapacity { get; private set; } = "—";
    public string HardwareSummary { get; private set; } = "";
    public string HardwareMessage { get; private set; } = "Donanım bilgileri okunuyor…";
    public IReadOnlyList<MemoryModuleRow> Modules { get; private set; } =
        System.Array.Empty<MemoryModuleRow>();

    // ---- Boşaltma ----
    public ICommand TrimCommand { get; }
    public bool IsTrimming { get; private set; }
    public string TrimText { get; private set; } = "";

    public async void Update()
    {
        // The flag is set before loading, so a failed hardware read is not retried.
        if (!_hardwareRequested)
        {
            _hardwareRequested = true;
            LoadHardware(); // bir kere: donanım çok değişmez
        }

        // Update can be re-entered while the read is awaited, so _reading blocks overlapping
        // reads, and reads closer than ReadInterval are skipped.
        if (_reading || _disposed || DateTime.Now - _lastRead < ReadInterval)
            return;

        _reading = true;
        try
        {
            var (usage, top) = await Task.Run(() =>
                ( _monitor.ReadUsage(),
                  MemoryMonitor.TopProcesses(10) ));

            if (_disposed) return; // okuma sürerken sekme kapandı
            Apply(usage);

            var rows = top.Select(g => new MemoryProcessRow(
                g.Count > 1 ? $"{g.Name} ({g.Count})" : g.Name,
                Size(g.WorkingSetBytes),
                Size(g.PrivateBytes))).ToList();
            // A new list is assigned only when its rows differ by Equals.
            if (!rows.SequenceEqual(TopProcesses))
                TopProcesses = rows; // gereksiz listbox yenilemesi olmasın

            Refresh();
        }
        catch (Exception ex) { App.LogCrash(ex); }
        finally
        {
            // Set even after a failure, so a failing read also waits the full interval.
            _lastRead = DateTime.Now;
            _reading = false;
        }
    }

    private void Apply(MemoryUsage u)
    {
        // Kullanımda = toplam − kullanılabilir − değiştirilmiş.
        // Önbellek = standby + değiştirilmiş.
        ulong modified = u.ModifiedBytes ?? 0;
        // Math.Min keeps the unsigned subtraction from wrapping when available plus modified
        // exceeds total; e.g. 16 GB total, 6 GB available, 1 GB modified gives 9 GB in use.
        var inUse = u.TotalBytes - Math.Min(u.TotalBytes, u.AvailableBytes + modified);
        InUse = Size(inUse);
        InUsePercent = u.TotalBytes > 0 ? inUse * 100.0 / u.TotalBytes : 0;
        InUseDetail = $"%{InUsePercent:0} · toplam {Size(u.TotalBytes)}";

        Available = Size(u.AvailableBytes);
        Cached = u.StandbyBytes is { } s && u.ModifiedBytes is { } m
            ? Size(s + m) : "—";
        Committed = u.CommittedBytes is { } c && u.CommitLimitBytes is { } lim
            ? $"{Size(c)} / {Size(lim)}" : "—";
        Modified = Size(u.ModifiedBytes);
        Standby = Size(u.StandbyBytes);
        Free = Size(u.FreeBytes);
        PagedPool = Size(u.PagedPoolBytes);
        NonPagedPool = Size(u.NonPagedPoolBytes);

        if (u.CommitLimitBytes is { } limit && limit > u.TotalBytes
            && u.PageFilePercent is { } pct)
        {
            // Sayfa dosyasının boyutu yaklaşık olarak commit limiti − toplam
            // bellek kabul edilir.
            var pageFileSize = limit - u.TotalBytes;
            // Used part is size × percent / 100; e.g. limit 20 GB, total 16 GB gives a 4 GB page
            // file, and 25 % of it shows as 1 GB.
            PageFile = $"{Size((ulong)(pageFileSize * pct / 100))} / "
                     + $"~{Size(pageFileSize)} (%{pct:0})";
        }
        else
        {
            // A commit limit at or below physical memory means there is no page file; a missing
            // limit shows "—".
            PageFile = u.CommitLimitBytes is { } l && l <= u.TotalBytes ? "Kapalı" : "—";
        }
    }

    private async void LoadHardware()
    {
        try
        {
            var hw = await Task.Run(MemoryMonitor.ReadHardware);
            if (_disposed) return;

            Installed = Size(hw.InstalledBytes);
            Usable = Size(hw.UsableBytes);
            Reserved = hw.InstalledBytes is { } installed
                       && installed > hw.UsableBytes
                ? Size(installed - hw.UsableBytes) : "—";

            // Modules with size 0 are empty slots.
            var populated = hw.Modules.Count(m => m.SizeBytes > 0);
            Slots = hw.SlotCount is { } slots
                ? $"{populated} / {slots} dolu" : "—";
            MaxCapacity = Size(hw.MaxCapacityBytes);

            // Özet: tür ve hız tüm dolu modüllerde aynıysa gösterilir.
            var dolu = hw.Modules.Where(m => m.SizeBytes > 0).ToList();
            var types = dolu.Select(m => m.Type).OfType<string>().Distinct().ToList();
            // The configured speed is preferred over the rated one.
            var speeds = dolu.Select(m => m.ConfiguredSpeedMts ?? m.SpeedMts)
                             .OfType<int>().Distinct().ToList();
            HardwareSummary = string.Join(" · ", new[]
            {
                types.Count == 1 ? types[0] : null,
                speeds.Count == 1 ? $"{speeds[0]} MT/s" : null,
                dolu.Count > 0 ? $"{dolu.Count} modül" : null,
            }.OfType<string>());

            Modules = hw.Modules.Select(ToRow).ToList();
            HardwareMessage = hw.Modules.Count == 0
                ? "Bellek modülü bilgisi (SMBIOS) okunamadı."
                : "";
        }
        catch (Exception ex)
        {
            HardwareMessage = "Donanım bilgileri okunamadı: " + ex.Message;
        }
        Refresh();
    }

    /// <summary>
    /// Bir bellek modülünü tablo satırına çevirir; boş yuvalar ayrı gösterilir.
    /// </summary>
    private static MemoryModuleRow ToRow(MemoryModule m)
    {
        // The bank is appended only when it is non-empty and differs from the locator, ignoring
        // case.
        var bank = m.Bank.Length > 0 && !m.Bank.Equals(m.Locator,
            StringComparison.OrdinalIgnoreCase)
            ? m.Locator + " · " + m.Bank : m.Locator;
        if (m.SizeBytes == 0)
            return new MemoryModuleRow(bank, "Boş yuva", "—", "—", "—",
                                       "—", "—", "—", true);

        var kind = string.Join(" ", new[] { m.Type, m.FormFactor }
                                    .OfType<string>());
        // Voltage comes in millivolts, e.g. 1200 shows as 1.20 V.
        return new MemoryModuleRow(
            bank,
            Size(m.SizeBytes),
            kind.Length > 0 ? kind : "—",
            m.SpeedMts is { } rated ? $"{rated} MT/s" : "—",
            m.ConfiguredSpeedMts is { } confSpeed
                ? $"{confSpeed} MT/s" : "—",
            m.Manufacturer ?? "—",
            m.PartNumber ?? "—",
            m.ConfiguredVoltageMv is { } cv
                ? $"{cv / 1000.0:0.00} V" : "—",
            false);
    }

    private async void Trim()
    {
        // Guards against repeated calls even though CanExecute already blocks them.
        if (IsTrimming) return;
        IsTrimming = true;
        TrimText = "Boşaltılıyor…";
        Refresh(); // TrimCommand CanExecute'u düşsün
        try
        {
            var result = await Task.Run(MemoryMonitor.TrimWorkingSets);
            // A gain under 1 MiB is reported as no notable change.
            TrimText = result.FreedBytes >= 1024 * 1024
                ? $"{Size((ulong)result.FreedBytes)} serbest bırakıldı · "
                + $"{result.Trimmed} işlem kırpıldı, {result.Skipped} atlandı"
                : $"Belirgin bir değişiklik olmadı · {result.Trimmed} işlem "
                + $"kırpıldı, {result.Skipped} atlandı";
        }
        catch (Exception ex)
        {
            TrimText = "Boşaltılamadı: " + ex.Message;
        }
        finally
        {
            IsTrimming = false;
            // MinValue makes the Update call below skip the interval check.
            _lastRead = DateTime.MinValue; // sonucu hemen göster
        }

        if (_disposed) return;
        Refresh();
        // Makes WPF re-query CanExecute so the button is enabled again.
        CommandManager.InvalidateRequerySuggested();
        Update();
    }

    private static string Size(ulong? bytes) => bytes is { } b ? Size(b) : "—";
    /// <summary>
    /// Negative values are clamped to 0 before the cast, which would otherwise wrap to a huge
    /// number.
    /// </summary>
    private static string Size(long bytes) => Size((ulong)Math.Max(0, bytes));
    /// <summary>
    /// From 1 GiB upward sizes show in GB with one decimal, e.g. 1536 MiB gives 1.5 GB; below that
    /// they show in whole MB.
    /// </summary>
    private static string Size(ulong bytes) => bytes >= 1024UL * 1024 * 1024
        ? $"{bytes / (1024.0 * 1024 * 1024):0.0} GB"
        : $"{bytes / (1024.0 * 1024):0} MB";

    public void Dispose()
    {
        // Set first so that pending reads discard their results.
        _disposed = true;
        _monitor.Dispose();
    }
}
