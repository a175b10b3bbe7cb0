/*
 * Fills Computer.Attached with devices and sensors named as the hardware library reports them,
 * then checks the HardwareSnapshot that HardwareMonitor.Read builds. The tests pin down which
 * sensor each value comes from, by type and name, and which look-alike sensors are left out. They
 * also cover how the RAM total is summed and which device wins when several of a kind are listed.
 * With an empty machine, the CPU, GPU and board parts are still non-null, with empty lists.
 */
using LibreHardwareMonitor.Hardware;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

[Collection("Computer")]
public class HardwareMonitorTests
{
    /// <summary>
    /// Builds one sensor reading; a null value is a sensor that gives no reading.
    /// </summary>
    private static Sensor S(SensorType type, string name, float? value) => new(type, name, value);

    [Fact]
    public void Read_maps_cpu_gpu_memory_and_board_sensors()
    {
        Computer.Attached.Clear();
        Computer.Attached.AddRange(
        [
            new Hardware(HardwareType.Cpu, "AMD Ryzen 7 7700X",
            [
                S(SensorType.Load, "CPU Total", 25), S(SensorType.Load, "CPU Core #1 Thread #1", 20),
                S(SensorType.Load, "CPU Core #1 Thread #2", 30), S(SensorType.Load, "CPU Core Max", 30),
                S(SensorType.Temperature, "Core (Tctl/Tdie)", 61), S(SensorType.Clock, "Core #1", 5400),
                S(SensorType.Clock, "Bus Speed", 100), S(SensorType.Power, "Package", 88),
            ]),
            new Hardware(HardwareType.GpuNvidia, "NVIDIA GeForce RTX 4070",
            [
                S(SensorType.Load, "GPU Core", 40), S(SensorType.Temperature, "GPU Core", 55),
                S(SensorType.Temperature, "GPU Hot Spot", 68), S(SensorType.Clock, "GPU Core", 2700),
                S(SensorType.Clock, "GPU Memory", 10500), S(SensorType.SmallData, "GPU Memory Used", 3072),
                S(SensorType.SmallData, "GPU Memory Total", 12282), S(SensorType.Power, "GPU Package", 150),
                S(SensorType.Fan, "GPU Fan 1", 1400), S(SensorType.Control, "GPU Fan 1", 45),
                S(SensorType.Control, "GPU Fan 2", 0),
            ]),
            new Hardware(HardwareType.Memory, "Generic Memory",
                [S(SensorType.Data, "Memory Used", 12), S(SensorType.Data, "Memory Available", 20)]),
            new Hardware(HardwareType.Motherboard, "ASUS PRIME B650-PLUS", subHardware:
            [
                new Hardware(HardwareType.SuperIO, "Nuvoton NCT6799D",
                [
                    S(SensorType.Fan, "Fan #1", 950), S(SensorType.Temperature, "CPU", 48),
                    S(SensorType.Voltage, "Vcore", 1.2f), S(SensorType.Control, "Fan #1", 60),
                    S(SensorType.Fan, "Fan #2", null),
                ]),
            ]),
        ]);
        using var monitor = new HardwareMonitor();

        var s = monitor.Read();

        // CPU load comes from the CPU Total sensor, not Core Max, and 61 comes from the Core
        // (Tctl/Tdie) temperature.
        Assert.Equal(("AMD Ryzen 7 7700X", 25f, 61f), (s.CpuName, s.CpuLoad, s.CpuTemp));
        // Bus Speed is a clock but not a core clock. Only the per-thread loads count as thread
        // loads, so CPU Total and Core Max are dropped.
        Assert.Equal([5400f], s.Cpu!.CoreClocksMhz);
        Assert.Equal([20f, 30f], s.Cpu.ThreadLoads);
        Assert.Equal(88f, s.Cpu.PackagePowerW);
        Assert.Equal(("NVIDIA GeForce RTX 4070", 40f, 55f), (s.GpuName, s.GpuLoad, s.GpuTemp));
        // The GPU Core temperature gives GpuTemp 55. Hot Spot 68 goes into the details, together
        // with the clocks, VRAM used and total in MB, and package power.
        Assert.Equal(new GpuDetails(2700, 10500, 3072, 12282, 68, 150, s.Gpu!.Fans), s.Gpu);
        // Fan (RPM) and Control (%) of the same name make one fan; a Control alone has no RPM.
        Assert.Equal([new GpuFan("GPU Fan 1", 1400, 45), new GpuFan("GPU Fan 2", null, 0)], s.Gpu.Fans);
        // The total is Memory Used plus Memory Available: 12 + 20 = 32.
        Assert.Equal((12f, 32f), (s.RamUsedGb, s.RamTotalGb));
        Assert.Equal("ASUS PRIME B650-PLUS", s.Board!.Name);
        // Board sensors come from the SuperIO sub-device, in sensor order. Its Control reading and
        // the fan with a null value are left out.
        Assert.Equal(
        [
            new BoardSensor(BoardSensorKind.Fan, "Fan #1", 950), new BoardSensor(BoardSensorKind.Temperature, "CPU", 48),
            new BoardSensor(BoardSensorKind.Voltage, "Vcore", 1.2f),
        ], s.Board.Sensors);
    }

    [Fact]
    public void Read_takes_total_memory_single_core_sensors_largest_gpu_and_tdie_in_the_real_library_layout()
    {
        Computer.Attached.Clear();
        Computer.Attached.AddRange(
        [
            new Hardware(HardwareType.Cpu, "AMD Ryzen 7 2700X",
            [
                S(SensorType.Load, "CPU Total", 25), S(SensorType.Load, "CPU Core #1 Thread #1", 20),
                S(SensorType.Load, "CPU Core #1 Thread #2", 30), S(SensorType.Load, "CPU Core Max", 30),
                S(SensorType.Load, "GFX", 90), S(SensorType.Clock, "Cores (Average)", 4000),
                S(SensorType.Clock, "Cores (Average Effective)", 3000), S(SensorType.Clock, "Core #1", 4200),
                S(SensorType.Clock, "Core #1 (Effective)", 3100), S(SensorType.Clock, "Core #2", 4100),
                S(SensorType.Clock, "Fabric", 1800), S(SensorType.Clock, "Bus Speed", 100),
                S(SensorType.Temperature, "Core (Tctl)", 80), S(SensorType.Temperature, "Core (Tdie)", 70),
            ]),
            new Hardware(HardwareType.GpuAmd, "AMD Radeon(TM) Graphics",
                [S(SensorType.Load, "GPU Core", 5), S(SensorType.SmallData, "GPU Memory Total", 512)]),
            new Hardware(HardwareType.GpuAmd, "AMD Radeon RX 7800 XT",
                [S(SensorType.Load, "GPU Core", 60), S(SensorType.SmallData, "GPU Memory Total", 16368)]),
            new Hardware(HardwareType.Memory, "Virtual Memory",
                [S(SensorType.Data, "Memory Used", 40), S(SensorType.Data, "Memory Available", 30)]),
            new Hardware(HardwareType.Memory, "Total Memory",
                [S(SensorType.Data, "Memory Used", 12), S(SensorType.Data, "Memory Available", 20)]),
        ]);
        using var monitor = new HardwareMonitor();

        var s = monitor.Read();

        // Of the two Memory devices, the one named Total Memory is used, giving 12 and 32 rather
        // than 40 and 70 from Virtual Memory.
        Assert.Equal((12f, 32f), (s.RamUsedGb, s.RamTotalGb));
        // The Average, Effective, Fabric and Bus Speed clocks are dropped, leaving only the plain
        // Core #n clocks.
        Assert.Equal([4200f, 4100f], s.Cpu!.CoreClocksMhz);
        // The GFX load is not a thread load.
        Assert.Equal([20f, 30f], s.Cpu.ThreadLoads);
        // The RX 7800 XT has both the larger memory total, 16368 against 512 MB, and the higher
        // load; it is the one reported.
        Assert.Equal(("AMD Radeon RX 7800 XT", 60f), (s.GpuName, s.GpuLoad));
        // With separate Tctl 80 and Tdie 70 sensors, CpuTemp takes Tdie.
        Assert.Equal(70f, s.CpuTemp);
    }

    [Fact]
    public void Read_without_gpu_gives_not_found_name_and_empty_details()
    {
        // An empty list means Open finds no devices at all.
        Computer.Attached.Clear();
        using var monitor = new HardwareMonitor();

        var s = monitor.Read();

        // Without a GPU, the name is a fixed not-found text and the load is null. The detail
        // objects are still there, with empty or null parts.
        Assert.Equal("GPU bulunamadı", s.GpuName);
        Assert.Null(s.GpuLoad);
        Assert.Empty(s.Gpu!.Fans);
        Assert.Null(s.Gpu.VramTotalMb);
        Assert.Empty(s.Cpu!.CoreClocksMhz);
        Assert.Empty(s.Board!.Sensors);
        Assert.Null(s.RamTotalGb);
    }
}
