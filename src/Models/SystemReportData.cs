namespace SistemIzleyici.Models;

/// <summary>Sistem raporunun özet alanları ve tam metni.</summary>
public sealed record SystemReportData(
    string Windows, string Cpu, string Gpu, string Driver, string? GpuNote,
    string Board, string Bios, string Memory, string Text);
