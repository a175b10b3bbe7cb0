using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SistemIzleyici.Services;

public enum StartupSource
{
    RegistryUser,      // HKCU\...\Run
    RegistryMachine,   // HKLM\...\Run
    /// <summary>
    /// This is the 32-bit registry view of the same Run key.
    /// </summary>
    RegistryMachine32, // HKLM\...\Run (WOW6432Node)
    FolderUser,        // %AppData%\...\Startup
    FolderCommon,      // %ProgramData%\...\Startup
}

public sealed class StartupEntry
{
    public required string EntryName { get; init; }
    public required string DisplayName { get; init; }
    public required string Command { get; init; }
    public string? TargetPath { get; init; }
    public string? Publisher { get; init; }
    public required StartupSource Source { get; init; }
    /// <summary>Kayıt defterindeki gibi YAPILANDIRILMIŞ durum: açık mı (değer var mı).</summary>
    public bool Enabled { get; set; }
    /// <summary>Çalıştırdığı dosya diskte yok — giriş bu haliyle ölü.</summary>
    public bool FileMissing { get; init; }
    /// <summary>Değiştirilip silinebilir mi.</summary>
    public bool CanModify { get; init; }
    public System.Windows.Media.ImageSource? Icon { get; init; }
    /// <summary>Girişin konumu: <c>HKEY_...\Run</c> ya da klasör yolu.</summary>
    public string LocationPath { get; init; }

    /// <summary>Makine geneli kaynaklardan biri mi (64-bit, 32-bit kayıt ya da ortak klasör).</summary>
    public bool IsMachineWide => Source is StartupSource.RegistryMachine
        or StartupSource.RegistryMachine32 or StartupSource.FolderCommon;

    /// <summary>
    /// The default arm covers FolderCommon and any value not listed.
    /// </summary>
    public string SourceText => Source switch
    {
        StartupSource.RegistryUser => "Kayıt defteri (kullanıcı)",
        StartupSource.RegistryMachine => "Kayıt defteri (makine)",
        StartupSource.RegistryMachine32 => "Kayıt defteri (makine, 32 bit)",
        StartupSource.FolderUser => "Başlangıç klasörü (kullanıcı)",
        _ => "Başlangıç klasörü (ortak)",
    };

}
