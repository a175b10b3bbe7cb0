using System.Collections.Generic;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

namespace SistemIzleyici.Services;

/// <summary>
/// Every reading is nullable, so consumers must handle any value or detail record being absent.
/// </summary>
public sealed record HardwareSnapshot(
    string? CpuName, float? CpuLoad, float? CpuTemp,
    string? GpuName, float? GpuLoad, float? GpuTemp,
    float? RamUsedGb, float? RamTotalGb,
    CpuDetails? Cpu, GpuDetails? Gpu, MotherboardSensors? Board);

/// <summary>
/// One motherboard sensor reading with its role.
/// </summary>
public sealed record BoardSensor(BoardSensorKind Kind, string Name, float Value);

/// <summary>
/// A motherboard name with its sensor readings.
/// </summary>
public sealed record MotherboardSensors(string Name, IReadOnlyList<BoardSensor> Sensors);

public enum BoardSensorKind { Fan, Temperature, Voltage }

/// <summary>
/// LibreHardwareMonitor'ün Computer'ını açık tutar; her Read güncelleyip sensörleri anlık görüntüye çevirir.
/// Sensör adları kütüphanenin verdiği adlardır ("CPU Total", "GPU Core", "GPU Memory Used"…).
/// </summary>
public sealed class HardwareMonitor : IDisposable
{
    private readonly Computer _computer = new()
    {
        IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true, IsMotherboardEnabled = true,
    };
    private readonly object _lock = new();
    private bool _opened;

    /// <summary>PawnIO sürücü hizmeti kurulu mu (anakart sensör yongası onunla okunur).</summary>
    public static bool IsPawnIOInstalled()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
        return key is not null;
    }

    public HardwareSnapshot Read()
    {
        lock (_lock)
        {
            // Kütüphane sürücüsünü yükleyip donanımı yoklar; bu yüzden kurucuda değil, arka plandaki ilk Read'de açılır.
            if (!_opened)
            {
                _computer.Open();
                _opened = true;
            }

            foreach (var hw in _computer.Hardware)
            {
                hw.Update();
                foreach (var sub in hw.SubHardware) sub.Update();
            }

            var all = _computer.Hardware;
            var cpu = all.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            // Tümleşik ve ayrı kart birlikteyse belleği en büyük olan; hiçbiri bellek vermezse ilki (sıralama kararlı).
            var gpu = all.Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                .OrderByDescending(h => Value(h, SensorType.SmallData, "GPU Memory Total")).FirstOrDefault();
            // Kütüphane "Virtual Memory" (kaydedilen bellek) aygıtını da listeler; RAM öteki aygıttır.
            var ram = all.FirstOrDefault(h => h.HardwareType == HardwareType.Memory && h.Name != "Virtual Memory");
            var board = all.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);

            // Intel "CPU Package", AMD "Package" / "Core (Tctl/Tdie)", or "Core (Tdie)" where a Tctl offset
            // splits the two. Per-core clocks are the clocks named for one core ("CPU Core #n", "Core #n",
            // "P-Core #n", "E-Core #n"), without averages, "(Effective)" or "Fabric"; per-thread loads the
            // loads named for one core or thread, without "GFX" and the like.
            var cpuTemp = Value(cpu, SensorType.Temperature, "CPU Package") ?? Value(cpu, SensorType.Temperature, "Core (Tctl/Tdie)")
                ?? Value(cpu, SensorType.Temperature, "Core (Tdie)");
            var cpuDetails = new CpuDetails(
                Sensors(cpu, SensorType.Clock).Where(s => Regex.IsMatch(s.Name, @"^(CPU |P-|E-)?Core #\d+$")).Select(s => s.Value).ToList(),
                Sensors(cpu, SensorType.Load).Where(s => Regex.IsMatch(s.Name, @"^CPU Core #\d+( Thread #\d+)?$")).Select(s => s.Value).ToList(),
                Value(cpu, SensorType.Power, "CPU Package") ?? Value(cpu, SensorType.Power, "Package"));

            // Fan hızı (Fan, RPM) ve fan gücü (Control, %) aynı adla gelir; ikisi tek satırda birleşir.
            var fanNames = Sensors(gpu, SensorType.Fan).Concat(Sensors(gpu, SensorType.Control)).Select(s => s.Name).Distinct();
            var gpuDetails = new GpuDetails(
                Value(gpu, SensorType.Clock, "GPU Core"), Value(gpu, SensorType.Clock, "GPU Memory"),
                Value(gpu, SensorType.SmallData, "GPU Memory Used"), Value(gpu, SensorType.SmallData, "GPU Memory Total"),
                Value(gpu, SensorType.Temperature, "GPU Hot Spot"), Value(gpu, SensorType.Power, "GPU Package"),
                fanNames.Select(n => new GpuFan(n, Value(gpu, SensorType.Fan, n), Value(gpu, SensorType.Control, n))).ToList());

            // Sensörler anakartın alt aygıtında (SuperIO yongası) durur.
            var boardSensors = (board?.SubHardware ?? []).SelectMany(h => h.Sensors)
                .Select(s => (Kind: s.SensorType switch
                {
                    SensorType.Fan => BoardSensorKind.Fan,
                    SensorType.Temperature => BoardSensorKind.Temperature,
                    SensorType.Voltage => BoardSensorKind.Voltage,
                    _ => (BoardSensorKind?)null,
                }, s.Name, s.Value))
                .Where(s => s.Kind is not null && s.Value is not null)
                .Select(s => new BoardSensor(s.Kind!.Value, s.Name, s.Value!.Value)).ToList();

            var used = Value(ram, SensorType.Data, "Memory Used");
            return new HardwareSnapshot(
                cpu?.Name, Value(cpu, SensorType.Load, "CPU Total"), cpuTemp,
                gpu?.Name ?? "GPU bulunamadı", Value(gpu, SensorType.Load, "GPU Core"), Value(gpu, SensorType.Temperature, "GPU Core"),
                used, used + Value(ram, SensorType.Data, "Memory Available"),
                cpuDetails, gpuDetails, new MotherboardSensors(board?.Name ?? "—", boardSensors));
        }
    }

    private static IEnumerable<ISensor> Sensors(IHardware? hw, SensorType type) =>
        (hw?.Sensors ?? []).Where(s => s.SensorType == type);

    private static float? Value(IHardware? hw, SensorType type, string name) =>
        Sensors(hw, type).FirstOrDefault(s => s.Name == name)?.Value;

    public void Dispose()
    {
        lock (_lock) _computer.Close();
    }
}
