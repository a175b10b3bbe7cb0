/*
 * Points XDG_CONFIG_HOME at a fresh temporary folder for each test, so PanelSettings.Save and Load
 * use a settings.json there and not the user's own file. The tests check a full save-and-load
 * round trip, and that a missing or unreadable file gives the defaults. They also check that Load
 * pulls alert limits back into range. Dispose restores the old variable and deletes the folder.
 */
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

/// <summary>The file lives under ApplicationData, which follows XDG_CONFIG_HOME on Linux.</summary>
public sealed class PanelSettingsTests : IDisposable
{
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("panelsettings").FullName;

    public PanelSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(_dir, recursive: true);
    }

    private string FilePath => Path.Combine(_dir, "SistemIzleyici", "settings.json");

    [Fact]
    public void Save_ThenLoad_GivesTheSameSettings()
    {
        var saved = new PanelSettings
        {
            UpdateIntervalMs = 2000, NetworkInBytes = true, AccentColor = "#F87171",
            DashboardTiles = ["Ram", "Fps"],
            DashboardSizes = new() { ["Fps"] = new DashboardTileLayout { Span = 2, Height = 180 } },
            PinnedIds = ["CpuTemp"],
        };
        saved.Alerts.CpuTempLimit = 80;
        saved.Save();

        var loaded = PanelSettings.Load();

        Assert.True(File.Exists(FilePath));
        Assert.Equal((2000, true, "#F87171"), (loaded.UpdateIntervalMs, loaded.NetworkInBytes, loaded.AccentColor));
        Assert.Equal(["Ram", "Fps"], loaded.DashboardTiles);
        Assert.Equal((2, 180.0), (loaded.DashboardSizes!["Fps"].Span, loaded.DashboardSizes["Fps"].Height));
        Assert.Equal(["CpuTemp"], loaded.PinnedIds);
        Assert.Equal(80, loaded.Alerts.CpuTempLimit);
    }

    [Fact]
    public void Load_MissingOrBrokenFile_GivesDefaults()
    {
        var missing = PanelSettings.Load();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A cut-off JSON object that can't be parsed, so Load falls back to the defaults, as for a
        // missing file.
        File.WriteAllText(FilePath, "{ \"UpdateIntervalMs\": ");
        var broken = PanelSettings.Load();

        foreach (var s in new[] { missing, broken })
        {
            Assert.Equal((1000, 5, "#60A5FA"), (s.UpdateIntervalMs, s.HistoryMinutes, s.AccentColor));
            Assert.Null(s.DashboardTiles);
            Assert.Equal(PanelSettings.DefaultPins, s.PinnedIds);
            Assert.Equal(90, s.Alerts.CpuTempLimit);
        }
    }

    [Fact]
    public void Load_NormalizesOutOfRangeAlertLimits()
    {
        var saved = new PanelSettings();
        (saved.Alerts.CpuTempLimit, saved.Alerts.RamLimit) = (150, 2);
        (saved.Alerts.SustainSeconds, saved.Alerts.CooldownMinutes) = (0, 1000);
        saved.Save();

        var a = PanelSettings.Load().Alerts;

        // Each limit is pulled to its nearest bound: 150 to 110, 2 to 10, 0 to 1 and 1000 to 120.
        Assert.Equal((110.0, 10.0, 1, 120), (a.CpuTempLimit, a.RamLimit, a.SustainSeconds, a.CooldownMinutes));
    }
}
