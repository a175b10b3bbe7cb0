namespace SistemIzleyici.ViewModels;

/// <summary>Sistem sekmesindeki uygulama ağ kullanımı satırı.</summary>
public sealed record NetAppRow(string Name, string Down, string Up, string Received, string Sent);
