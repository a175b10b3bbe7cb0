using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SistemIzleyici.Services;

/// <summary>Gösterge paneli karosunun kayıtlı boyutu: sütun genişliği ve yükseklik.</summary>
public sealed class DashboardTileLayout
{
    public int Span { get; set; }
    public double Height { get; set; }
}

/// <summary>
/// Programın ayarları; kullanıcının dolaşan uygulama verisinde (SistemIzleyici\settings.json)
/// JSON olarak durur.
/// </summary>
public sealed class PanelSettings
{
    public static IReadOnlyList<int> IntervalChoices { get; } = [500, 1000, 2000, 5000];
    public static IReadOnlyList<int> HistoryChoices { get; } = [5, 10, 30, 60];
    public static IReadOnlyList<string> AllDashboardTiles { get; } = ["CpuLoad", "GpuLoad", "Ram", "Temperature", "Fps", "Network"];
    public static IReadOnlyList<string> DefaultPins { get; } = ["CpuLoad", "CpuTemp", "GpuLoad", "GpuTemp", "RamUsed", "Fps"];

    public int UpdateIntervalMs { get; set; } = 1000;
    public int HistoryMinutes { get; set; } = 5;
    public bool NetworkInBytes { get; set; }
    public string AccentColor { get; set; } = "#60A5FA";
    public bool CloseToTray { get; set; }
    public AlertSettings Alerts { get; set; } = new();
    public bool HideInactiveSensors { get; set; }
    /// <summary>Görünür karolar sırasıyla; null hepsi demek.</summary>
    public List<string>? DashboardTiles { get; set; }
    /// <summary>Karo boyutları; null varsayılanlar demek.</summary>
    public Dictionary<string, DashboardTileLayout>? DashboardSizes { get; set; }
    /// <summary>Panele sabitlenen kimlikler; PinBoard bu listeyi yerinde değiştirir.</summary>
    public List<string> PinnedIds { get; set; } = [.. DefaultPins];

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SistemIzleyici", "settings.json");

    public static bool IsHexColor(string value) => Regex.IsMatch(value, "^#[0-9A-Fa-f]{6}$");

    public static PanelSettings Load()
    {
        PanelSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Dosya yoksa ya da okunamıyorsa varsayılanlarla başlanır.
            settings = new();
        }
        settings.Alerts.Normalize();
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Kaydedilemeyen ayar programı durdurmaz; bir sonraki değişiklikte yeniden denenir.
        }
    }
}
