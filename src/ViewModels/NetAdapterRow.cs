namespace SistemIzleyici.ViewModels;

/// <summary>Sistem sekmesindeki ağ kartı satırı.</summary>
public sealed record NetAdapterRow(
    string Name,
    string Description,
    string Type,
    string Speed,
    string IPv4,
    string Gateway,
    string Dns,
    string Mac,
    string Down,
    string Up,
    string Received,
    string Sent);
