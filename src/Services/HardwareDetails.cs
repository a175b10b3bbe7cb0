/*
 * Immutable records holding CPU and GPU readings; every numeric reading is a nullable float, so an
 * absent value can be null rather than zero.
 */
using System.Collections.Generic;

namespace SistemIzleyici.Services;

public sealed record CpuDetails(
    IReadOnlyList<float?> CoreClocksMhz,
    IReadOnlyList<float?> ThreadLoads,
    float? PackagePowerW);

/// <summary>
/// Rpm and Percent are separate, so either may be null independently.
/// </summary>
public sealed record GpuFan(string Name, float? Rpm, float? Percent);

public sealed record GpuDetails(
    float? CoreClockMhz,
    float? MemoryClockMhz,
    float? VramUsedMb,
    float? VramTotalMb,
    float? HotSpotTemp,
    float? PowerW,
    IReadOnlyList<GpuFan> Fans);
