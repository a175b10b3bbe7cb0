/*
 * Fills the CPU tab from each hardware snapshot. Apply turns nullable readings into display
 * strings through the base formatters. It rebuilds one row per core clock and per thread load, and
 * each row is tied to its slot from the shared PinBoard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Çekirdek saati ya da iş parçacığı yükü satırı, sabitleme yuvasıyla.</summary>
public sealed record CpuRow(string Label, string Value, PinSlot Pin);

/// <summary>İşlemci sekmesi: yük, sıcaklık, paket gücü, çekirdek saatleri ve iş parçacığı yükleri.</summary>
public sealed class CpuTabViewModel : TabViewModelBase
{
    /// <summary>
    /// A dash is shown until the first Apply.
    /// </summary>
    public string Model { get; private set; } = "—";
    public string Load { get; private set; } = "—";
    public double LoadValue { get; private set; }
    public string Temperature { get; private set; } = "—";
    public Brush TemperatureBrush { get; private set; } = MainViewModel.TempBrush(null);
    public string Power { get; private set; } = "—";
    public string MaxClock { get; private set; } = "—";
    public IReadOnlyList<CpuRow> Cores { get; private set; } = [];
    public IReadOnlyList<CpuRow> Threads { get; private set; } = [];

    public CpuTabViewModel(PinBoard pins) : base(pins) { }

    public void Apply(HardwareSnapshot s)
    {
        var cpu = s.Cpu;
        Model = s.CpuName ?? "—";
        Load = Percent(s.CpuLoad);
        // An unknown load drives the gauge as 0, while Load still shows the formatted unknown
        // value.
        LoadValue = s.CpuLoad ?? 0;
        Temperature = Temp(s.CpuTemp);
        TemperatureBrush = MainViewModel.TempBrush(s.CpuTemp);
        Power = Watts(cpu?.PackagePowerW);
        // A missing CPU passes null to Mhz.
        MaxClock = Mhz(cpu?.CoreClocksMhz.Max());
        // Pins are numbered from 1 by list position, as PinCatalog resolves them.
        Cores = (cpu?.CoreClocksMhz ?? []).Select((c, i) => new CpuRow($"Çekirdek {i + 1}", Mhz(c), Pins[PinCatalog.CoreClock(i + 1)])).ToList();
        // Both row lists are rebuilt on every snapshot, and a missing list gives no rows.
        Threads = (cpu?.ThreadLoads ?? []).Select((l, i) => new CpuRow($"İş parçacığı {i + 1}", Percent(l), Pins[PinCatalog.ThreadLoad(i + 1)])).ToList();
        Refresh();
    }
}
