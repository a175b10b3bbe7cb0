/*
 * Exposes the panel settings to the settings tab and applies each change immediately. It writes to
 * the shared PanelSettings and asks the main view model to resample, switch units or schedule a
 * save. Most alert properties go through Set, which assigns the value, schedules a save and raises
 * PropertyChanged under the calling property's name. It also keeps a newest-first alert log capped
 * at MaxLog, raises AlertShown for each added entry, and swaps the application-wide accent brush.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>A combo box entry: something shown, and the value it stands for.</summary>
public sealed record Choice(string Label, int Value);

/// <summary>A preset theme accent.</summary>
public sealed record AccentChoice(string Name, string Hex)
{
    /// <summary>
    /// Converted and frozen once per record. A frozen brush cannot be changed and can be shared by
    /// every element that shows the swatch.
    /// </summary>
    public Brush Brush { get; } = Freeze((Color)ColorConverter.ConvertFromString(Hex)!);

    private static Brush Freeze(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Backs the settings tab. Every change is applied immediately — there is no save button —
/// so the panel can be closed any which way without losing anything.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private const int MaxLog = 50;

    private readonly MainViewModel _main;
    private readonly PanelSettings _settings;

    /// <summary>
    /// Labels come from the allowed millisecond values: 500 becomes "500 ms", and 2000 becomes "2
    /// sn" through integer division.
    /// </summary>
    public IReadOnlyList<Choice> IntervalChoices { get; } = PanelSettings.IntervalChoices
        .Select(ms => new Choice(ms < 1000 ? $"{ms} ms" : $"{ms / 1000} sn", ms)).ToList();

    /// <summary>
    /// Values below 60 read as minutes and the rest as whole hours, so 30 gives "30 dk" and 120
    /// gives "2 sa".
    /// </summary>
    public IReadOnlyList<Choice> HistoryChoices { get; } = PanelSettings.HistoryChoices
        .Select(m => new Choice(m < 60 ? $"{m} dk" : $"{m / 60} sa", m)).ToList();

    /// <summary>
    /// Value 0 stands for bits per second and 1 for bytes, matching the NetworkUnit mapping below.
    /// </summary>
    public IReadOnlyList<Choice> NetworkUnitChoices { get; } =
    [
        new("Mbit/sn", 0),
        new("MB/sn", 1),
    ];

    public IReadOnlyList<AccentChoice> AccentChoices { get; } =
    [
        new("Mavi", "#60A5FA"),
        new("Turkuaz", "#2DD4BF"),
        new("Yeşil", "#4ADE80"),
        new("Sarı", "#FBBF24"),
        new("Turuncu", "#FB923C"),
        new("Kırmızı", "#F87171"),
        new("Pembe", "#F472B6"),
        new("Mor", "#A78BFA"),
    ];

    public ObservableCollection<AlertEntry> AlertLog { get; } = [];

    public event Action<AlertEntry>? AlertShown;

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        _settings = main.Settings;
        // Applies the stored accent at construction so the app starts in the saved colour.
        ApplyAccent(_settings.AccentColor);
        TestAlert = new RelayCommand(_ => AddAlert(new AlertEntry(DateTime.Now, "Deneme uyarısı", "Uyarılar bu şekilde görünür.")));
        ClearLog = new RelayCommand(_ => AlertLog.Clear());
    }

    // --- window ---------------------------------------------------------------

    public int NetworkUnit
    {
        // NetworkInBytes maps to 1, otherwise 0.
        get => _settings.NetworkInBytes ? 1 : 0;
        set
        {
            // Values other than 0 or 1 are ignored, and so is the value already in effect.
            if (value is not (0 or 1) || (value == 1) == _settings.NetworkInBytes) return;
            _main.SetNetworkInBytes(value == 1);
            OnPropertyChanged();
        }
    }

    public int UpdateIntervalMs
    {
        get => _settings.UpdateIntervalMs;
        set
        {
            // Only values from the offered list are accepted, so a bound value outside it leaves
            // the setting unchanged.
            if (value == _settings.UpdateIntervalMs || !PanelSettings.IntervalChoices.Contains(value)) return;
            _settings.UpdateIntervalMs = value;
            // The new interval is passed on through ApplySampling rather than through Set.
            _main.ApplySampling();
            OnPropertyChanged();
        }
    }

    public int HistoryMinutes
    {
        get => _settings.HistoryMinutes;
        set
        {
            // As with the interval, only listed minute values are stored, and the change reaches
            // the main view model through ApplySampling.
            if (value == _settings.HistoryMinutes || !PanelSettings.HistoryChoices.Contains(value)) return;
            _settings.HistoryMinutes = value;
            _main.ApplySampling();
            OnPropertyChanged();
        }
    }

    public string AccentColor
    {
        get => _settings.AccentColor;
        set
        {
            // Null, unchanged and malformed values are rejected before anything is stored or
            // applied.
            if (value is null || value == _settings.AccentColor || !PanelSettings.IsHexColor(value)) return;
            _settings.AccentColor = value;
            ApplyAccent(value);
            Save();
        }
    }

    public bool CloseToTray
    {
        get => _settings.CloseToTray;
        // Goes through Set, so the change is saved and announced as CloseToTray.
        set => Set(v => _settings.CloseToTray = v, value);
    }

    // --- alerts ---------------------------------------------------------------

    private AlertSettings Alerts => _settings.Alerts;

    public bool AlertsEnabled { get => Alerts.Enabled; set => Set(v => Alerts.Enabled = v, value); }

    public bool CpuTempEnabled { get => Alerts.CpuTempEnabled; set => Set(v => Alerts.CpuTempEnabled = v, value); }
    public double CpuTempLimit { get => Alerts.CpuTempLimit; set => Set(v => Alerts.CpuTempLimit = v, value); }
    public bool GpuTempEnabled { get => Alerts.GpuTempEnabled; set => Set(v => Alerts.GpuTempEnabled = v, value); }
    public double GpuTempLimit { get => Alerts.GpuTempLimit; set => Set(v => Alerts.GpuTempLimit = v, value); }
    public bool CpuLoadEnabled { get => Alerts.CpuLoadEnabled; set => Set(v => Alerts.CpuLoadEnabled = v, value); }
    public double CpuLoadLimit { get => Alerts.CpuLoadLimit; set => Set(v => Alerts.CpuLoadLimit = v, value); }
    public bool RamEnabled { get => Alerts.RamEnabled; set => Set(v => Alerts.RamEnabled = v, value); }
    public double RamLimit { get => Alerts.RamLimit; set => Set(v => Alerts.RamLimit = v, value); }
    /// <summary>
    /// Slider values arrive as doubles and are rounded to whole seconds. Math.Round rounds halves
    /// to even, so 2.5 stores 2 and 3.5 stores 4.
    /// </summary>
    public double SustainSeconds { get => Alerts.SustainSeconds; set => Set(v => Alerts.SustainSeconds = (int)Math.Round(v), value); }
    /// <summary>
    /// Rounded the same way as SustainSeconds, to whole minutes.
    /// </summary>
    public double CooldownMinutes { get => Alerts.CooldownMinutes; set => Set(v => Alerts.CooldownMinutes = (int)Math.Round(v), value); }

    public ICommand TestAlert { get; }
    public ICommand ClearLog { get; }

    public void AddAlert(AlertEntry entry)
    {
        // Newest entries go first, and the oldest are dropped from the end once the log holds more
        // than 50.
        AlertLog.Insert(0, entry);
        while (AlertLog.Count > MaxLog) AlertLog.RemoveAt(AlertLog.Count - 1);
        // Raised after the log is updated, so handlers see the entry already listed.
        AlertShown?.Invoke(entry);
    }

    /// <summary>
    /// Swaps the accent brush every UI reads live. The new brush is frozen before it is set.
    /// </summary>
    public static void ApplyAccent(string hex)
    {
        // Does nothing without a running Application or for a value that is not a valid hex
        // colour.
        if (Application.Current is null || !PanelSettings.IsHexColor(hex)) return;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        // Replacing the resource entry updates every DynamicResource reference to Accent at once.
        Application.Current.Resources["Accent"] = brush;
    }

    /// <summary>
    /// The name is taken from the calling property's setter, so each property that uses Set raises
    /// its own change notification.
    /// </summary>
    private void Set<T>(Action<T> assign, T value, [CallerMemberName] string? name = null)
    {
        assign(value);
        Save();
        OnPropertyChanged(name);
    }

    private void Save() => _main.ScheduleSave();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
