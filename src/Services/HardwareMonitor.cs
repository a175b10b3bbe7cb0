using System.Collections.Generic;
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
