using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

public sealed record FanRow(string Text, PinSlot? Pin);

/// <summary>GPU sekmesi: detaylı VRAM/güç/fan verisi.</summary>
public sealed class GpuTabViewModel : TabViewModelBase
{
    public string Model { get; private set; } = "—";
    public string VramTotal { get; private set; } = "—";
    public string DriverVersion { get; private set; } = "—";
    public string CoreClock { get; private set; } = "—";
    public string MemoryClock { get; private set; } = "—";
    public string Load { get; private set; } = "—";
    public double LoadValue { get; private set; }
    public string VramUsage { get; private set; } = "—";
    public double VramPercent { get; private set; }
    public string Temperature { get; private set; } = "—";
    public Brush TemperatureBrush { get; private set; } = MainViewModel.TempBrush(null);
    public string HotSpot { get; private set; } = "—";
    public Brush HotSpotBrush { get; private set; } = MainViewModel.TempBrush(null);
    public string Power { get; private set; } = "—";
    public IReadOnlyList<FanRow> Fans { get; private set; } = [];

    private bool _staticRead;

    public GpuTabViewModel(PinBoard pins) : base(pins) { }

    public void Apply(HardwareSnapshot s)
    {
        var gpu = s.Gpu;
        // Model, total VRAM and driver version are read once, and only after a real name replaces
        // the not-found text. Until then they are retried on every snapshot.
        if (!_staticRead && s.GpuName != "GPU bulunamadı")
        {
            Model = s.GpuName;
            VramTotal = gpu?.VramTotalMb is { } vt ? $"{vt:N0} MB" : "—";
            DriverVersion = SystemInfo.GpuDriverVersion(s.GpuName) ?? "—";
            _staticRead = true;
        }
        CoreClock = Mhz(gpu?.CoreClockMhz);
        MemoryClock = Mhz(gpu?.MemoryClockMhz);
        Load = Percent(s.GpuLoad);
        // An unknown load drives the gauge as 0.
        LoadValue = s.GpuLoad ?? 0;

        // A missing or zero total falls back to the dash and 0%, which avoids dividing by zero.
        if (gpu is { VramUsedMb: { } used, VramTotalMb: { } total } && total > 0)
        {
            VramUsage = $"{used:N0} / {total:N0} MB";
            VramPercent = used / total * 100;
        }
        else
        {
            VramUsage = "—";
            VramPercent = 0;
        }
        Temperature = Temp(s.GpuTemp);
        TemperatureBrush = MainViewModel.TempBrush(s.GpuTemp);
        HotSpot = Temp(gpu?.HotSpotTemp);
        HotSpotBrush = MainViewModel.TempBrush(gpu?.HotSpotTemp);
        Power = Watts(gpu?.PowerW);
        // Fan pins are numbered from 1 by list position, so a fan keeps its pin only while the fan
        // order stays the same.
        Fans = (gpu?.Fans ?? []).Select((f, i) => new FanRow(FormatFan(f), Pins[PinCatalog.Fan(i + 1)])).ToList();
        Refresh();
    }

    private static string FormatFan(GpuFan fan)
    {
        var rpm = fan.Rpm is { } r ? $"{r:0} RPM" : "—";
        // The percent part is dropped when unknown, while a missing RPM still shows as a dash.
        return fan.Percent is { } p ? $"{fan.Name}: {rpm} (%{p:0})" : $"{fan.Name}: {rpm}";
    }
}
