using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>NVMe/SATA sağlık kartları.</summary>
public sealed class DisksTabViewModel : TabViewModelBase
{
    public IReadOnlyList<DiskCard> Disks { get; private set; } = [];
    public string Message { get; private set; } = "Diskler okunuyor…";

    public DisksTabViewModel(PinBoard pins) : base(pins) { }

    public void ShowMessage(string message)
    {
        // Cards are cleared so that stale drives do not show beside the message.
        Disks = [];
        Message = message;
        Refresh();
    }

    public void Apply(IReadOnlyList<DiskInfo> disks)
    {
        var names = PinCatalog.DiskNames(disks);
        // Names are matched to disks by index, so DiskNames must return one entry per disk, in the
        // same order.
        Disks = disks.Select((d, i) => ToCard(d, names[i].StableKey)).ToList();
        Message = Disks.Count == 0 ? "Disk bulunamadı." : "";
        Refresh();
    }

    private DiskCard ToCard(DiskInfo d, string? key)
    {
        // A card without a key gets no pin slots.
        PinSlot? Pin(string field) => key is null ? null : Pins[PinCatalog.Disk(key, field)];

        var (health, healthBrush) = Assess(d);
        var type = d.Kind switch
        {
            DiskKind.NVMe => "NVMe",
            DiskKind.SataSsd => "SATA SSD",
            DiskKind.Ssd => "SSD",
            DiskKind.Hdd => "HDD",
            _ => "—",
        };
        string? kind = d.IsUsb ? $"{type} · USB" : type;
        var capacity = d.CapacityBytes is { } cap ? FormatCapacity(cap) : "—";
        var temp = d.Temperature is { } t ? $"{t} °C" : "—";
        var life = d.LifePercent is { } l ? $"%{l}" : "—";
        // Decimal TB: 1500 GB shows as "1.50 TB".
        var written = d.HostWritesGb is { } w ? $"{w / 1000.0:0.00} TB" : "—";
        var read = d.HostReadsGb is { } r ? $"{r / 1000.0:0.00} TB" : "—";
        var hours = d.PowerOnHours is { } h ? $"{h:N0} saat" : "—";

        return new DiskCard(d.Model, kind, capacity, temp, health, healthBrush,
            life, written, read, hours,
            Pin("Temp"), Pin("Life"), Pin("Written"),
            Pin("Read"), Pin("Hours"));
    }

    /// <summary>SMART verisine göre sağlık sınıfı ve rozet rengi.</summary>
    private static (string Health, Brush Brush) Assess(DiskInfo d)
    {
        // Kritik: spare eşiğin altında, ömür %10'un altında veya kritik uyarı.
        if (d is { AvailableSpare: { } spare, AvailableSpareThreshold: { } threshold }
                && spare < threshold
            || d.LifePercent is < 10
            || d.CriticalWarning is > 0)
            return ("Kötü", Bad);

        // Dikkat: ömür %10–30, yüksek sıcaklık veya yeniden tahsis edilmiş sektör var.
        if (d.LifePercent is >= 10 and <= 30
            || d.Temperature is > 70
            || d.ReallocatedSectors is > 0)
            return ("Dikkat", Caution);

        // Rated unknown only when none of the readings checked above exists. A single reading that
        // passes the checks rates the drive good. Spare counts only when both it and its threshold
        // are present.
        return d.LifePercent is null && d.CriticalWarning is null && d.Temperature is null
            && d.ReallocatedSectors is null
            && !(d.AvailableSpare is { } && d.AvailableSpareThreshold is { })
            ? ("Bilinmiyor", Unknown)
            : ("İyi", Good);
    }

    /// <summary>
    /// Decimal units: 500_107_862_016 bytes shows as "500 GB", and 2_000_398_934_016 bytes as "2.0
    /// TB".
    /// </summary>
    private static string FormatCapacity(ulong bytes) => bytes switch
    {
        < 1_000_000_000_000 => $"{bytes / 1e9:0} GB",
        _ => $"{bytes / 1e12:0.0} TB",
    };

    private static readonly Brush Good = Freeze(0x4A, 0xDE, 0x80);
    private static readonly Brush Caution = Freeze(0xFB, 0xBF, 0x24);
    private static readonly Brush Bad = Freeze(0xF8, 0x71, 0x71);
    private static readonly Brush Unknown = Freeze(0x9E, 0x9E, 0x9E);

    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen so that the static brushes shared by every card are immutable and usable from any
        // thread.
        brush.Freeze();
        return brush;
    }
}
