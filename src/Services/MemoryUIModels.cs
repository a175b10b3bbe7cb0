/*
 * Immutable records with value equality that carry memory usage figures, per-name process totals
 * and installed memory module details; they hold data only and have no behaviour.
 */
using System;
namespace SistemIzleyici.Services;

/// <summary>
/// Only TotalBytes and AvailableBytes must have a value; every other member is nullable, and
/// PageFilePercent is a double rather than a byte count.
/// </summary>
public sealed record MemoryUsage(
    ulong TotalBytes,          ulong AvailableBytes,
    ulong? ModifiedBytes,      ulong? StandbyBytes,      ulong? FreeBytes,
    ulong? CommittedBytes,     ulong? CommitLimitBytes,
    ulong? PagedPoolBytes,     ulong? NonPagedPoolBytes, double? PageFilePercent);

public sealed record MemoryProcessGroup(string Name, int Count, long WorkingSetBytes, long PrivateBytes);

public sealed record MemoryModule(
    string Locator, string Bank, ulong SizeBytes, string Type, string FormFactor,
    int? SpeedMts, int? ConfiguredSpeedMts,
    string Manufacturer, string PartNumber, int? ConfiguredVoltageMv);

/// <summary>
/// UsableBytes must have a value, while InstalledBytes, MaxCapacityBytes and SlotCount may be null;
/// Modules is a read-only list of MemoryModule records.
/// </summary>
public sealed record MemoryHardware(
    ulong? InstalledBytes, ulong UsableBytes, ulong? MaxCapacityBytes,
    int? SlotCount, System.Collections.Generic.IReadOnlyList<MemoryModule> Modules);
