using System;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>RAM modülü tablosu (SMBIOS).</summary>
public sealed record MemoryModuleRow(string Title, string Capacity, string Type, string Speed,
    string ConfiguredSpeed, string Manufacturer, string PartNumber, string Voltage,
    bool IsEmpty);

/// <summary>Bellek tüketen process tablosu.</summary>
public sealed record MemoryProcessRow(string Name, string WorkingSet, string Private);
