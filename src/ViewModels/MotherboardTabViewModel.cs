/*
 * Drives the motherboard tab. On the first snapshot it starts a one-time background read of board
 * identity and slot data, followed by driver versions. Every snapshot rebuilds the fan,
 * temperature and voltage columns. Apply stores the latest sensor list, remembers which fans have
 * spun, and filters the columns through IsShown. LoadInfo fills the identity lists and then awaits
 * LoadDrivers, so driver rows always load after identity rows, even when the identity read throws.
 * The HideInactive setting is shared with other panels, filters the live columns and is saved
 * through the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Anakart sekmesi: SMBIOS kimlik kartı + sensörlerin canlı sütunları.</summary>
public sealed class MotherboardTabViewModel : TabViewModelBase
{
    /// <summary>Kimlik bilgisi bir kez okunur.</summary>
    private bool _infoRequested;

    /// <summary>
    /// Keys of fans that have reported a nonzero speed at least once. The set is never cleared, so
    /// a fan that stops later keeps its row when inactive sensors are hidden.
    /// </summary>
    private readonly HashSet<string> _spinningFans = [];
    private readonly PanelSettings _settings;
    private readonly System.Action _save;
    private IReadOnlyList<BoardSensor> _sensors = [];
    public string Title { get; private set; } = "Anakart";
    public IReadOnlyList<LabelValue> Board { get; private set; } = [];
    public IReadOnlyList<LabelValue> Bios { get; private set; } = [];
    public IReadOnlyList<LabelValue> SystemRows { get; private set; } = [];
    public IReadOnlyList<LabelValue> Processor { get; private set; } = [];
    public IReadOnlyList<SlotRow> Slots { get; private set; } = [];
    public string InfoMessage { get; private set; } = "Bilgiler okunuyor…";
    public IReadOnlyList<DriverRow> Drivers { get; private set; } = [];
    public string DriverMessage { get; private set; } = "Sürücüler okunuyor…";
    public bool HasDriverMessage => DriverMessage.Length > 0;
    public IReadOnlyList<LabelValue> Fans { get; private set; } = [];
    public IReadOnlyList<LabelValue> Temperatures { get; private set; } = [];
    public IReadOnlyList<LabelValue> Voltages { get; private set; } = [];
    public string SensorMessage { get; private set; } = "";
    public string HiddenText { get; private set; } = "";

    /// <summary>Paylaşılan ve kalıcı "etkin olmayan sensörleri gizle" ayarı.</summary>
    public bool HideInactive
    {
        get => _settings.HideInactiveSensors;
        set
        {
            // The setting must be stored before BuildLive runs, because IsShown reads it from the
            // shared settings object. Saving happens first, so the persisted value matches what is
            // displayed.
            _settings.HideInactiveSensors = value;
            _save();
            BuildLive();
            Refresh();
        }
    }

    public MotherboardTabViewModel(PinBoard pins, PanelSettings settings, System.Action save) : base(pins)
    {
        _settings = settings;
        _save = save;
    }

    public void Apply(HardwareSnapshot? snapshot)
    {
        // The flag is set before the read starts, so later snapshots never launch a second read. A
        // failed read is not retried.
        if (!_infoRequested)
        {
            _infoRequested = true;
            LoadInfo();
        }
        // A null snapshot or a missing board gives an empty list. That empties all three columns
        // and selects one of the explanatory messages below.
        _sensors = snapshot?.Board?.Sensors ?? [];
        // Dönen fan "gerçek fan" sayılır; sonraki turlarda durursa da listede kalır.
        foreach (var s in _sensors)
            if (s.Kind == BoardSensorKind.Fan && s.Value > 0) _spinningFans.Add(Key(s));
        BuildLive();
        // A message appears only when there are no sensors at all. The checks run in order:
        // missing administrator rights first, then a missing PawnIO driver, then an unsupported
        // chip.
        SensorMessage = _sensors.Count > 0 ? ""
            : !DiskMonitor.IsElevated() ? "Fan, sıcaklık ve gerilim için uygulamayı yönetici olarak çalıştırın."
            : !HardwareMonitor.IsPawnIOInstalled() ? "Anakart sensörleri için PawnIO sürücüsü gerekli."
            : "Bu anakartın sensör yongası desteklenmiyor ya da okunamadı.";
        Refresh();
    }

    private void BuildLive()
    {
        var shown = _sensors.Where(IsShown).ToList();
        static List<LabelValue> Rows(List<BoardSensor> sensors, BoardSensorKind kind)
            => sensors.Where(s => s.Kind == kind).Select(s => new LabelValue(s.Name, Format(s))).ToList();

        // Hidden rows are counted against the unfiltered list. For example, 12 sensors with 9
        // shown yields "3 sensör gizli".
        var hidden = _sensors.Count - shown.Count;
        HiddenText = hidden > 0 ? $"{hidden} sensör gizli" : "";

        var fans = Rows(shown, BoardSensorKind.Fan);
        // Each list is replaced only when its elements differ under default equality, so unchanged
        // readings keep the same list instance between refreshes.
        if (!fans.SequenceEqual(Fans)) Fans = fans;
        var temps = Rows(shown, BoardSensorKind.Temperature);
        if (!temps.SequenceEqual(Temperatures)) Temperatures = temps;
        var volts = Rows(shown, BoardSensorKind.Voltage);
        if (!volts.SequenceEqual(Voltages)) Voltages = volts;
    }

    private bool IsShown(BoardSensor s)
    {
        if (!_settings.HideInactiveSensors) return true;
        var key = Key(s);
        return s.Kind switch
        {
            // Bir kere dönmüş fan takılı sayılır.
            BoardSensorKind.Fan => _spinningFans.Contains(key),
            // Makul aralık dışındaki sıcaklıklar gizlenir.
            BoardSensorKind.Temperature => s.Value is >= 15f and <= 110f,
            // Gerilimler her zaman gösterilir.
            _ => true,
        };
    }

    /// <summary>Aynı yongada "Temperature #1" iki kez olabilir — tür + ad yeterince tekil.</summary>
    private static string Key(BoardSensor s) => $"{s.Kind}|{s.Name}";

    /// <summary>
    /// Fans and temperatures are rounded to whole numbers, e.g. 1234.6 becomes "1235 RPM". Voltages
    /// keep three decimals, e.g. 1.2 becomes "1.200 V", using the current culture's separator.
    /// </summary>
    private static string Format(BoardSensor s) => s.Kind switch
    {
        BoardSensorKind.Fan => $"{s.Value:0} RPM",
        BoardSensorKind.Temperature => $"{s.Value:0} °C",
        _ => $"{s.Value:0.000} V",
    };

    private async void LoadInfo()
    {
        try
        {
            var info = await Task.Run(MotherboardInfo.Read);
            // Falls back to "Anakart" only when both the board manufacturer and product are null.
            Title = Join(info.BoardManufacturer, info.BoardProduct) ?? "Anakart";
            Board = Present(
                ("Üretici", info.BoardManufacturer),
                ("Model", info.BoardProduct),
                ("Revizyon", info.BoardVersion),
                ("Seri numarası", info.BoardSerial));
            Bios = Present(
                ("Üretici", info.BiosVendor),
                ("Sürüm", info.BiosVersion),
                ("Tarih", info.BiosDate),
                ("Sürüm numarası", info.BiosRelease));
            SystemRows = Present(
                ("Üretici", info.SystemManufacturer),
                ("Model", info.SystemProduct),
                ("Aile", info.SystemFamily),
                ("SKU", info.SystemSku));
            Processor = Present(
                ("Soket", info.CpuSocket),
                ("İşlemci", info.CpuName),
                ("Harici saat", info.CpuExternalClockMhz is { } mhz ? $"{mhz} MHz" : null));
            // The spec joins the non-null Type and Width with a space, or shows "—" when neither
            // exists. The status lists device names separated by " · ". Without devices it uses
            // InUse, giving "Dolu" or "Boş", or "—" when InUse is unknown. The final flag is true
            // only when devices are listed.
            Slots = [.. info.Slots.Select(s => new SlotRow(
                s.Name,
                string.Join(" ", new[] { s.Type, s.Width }.OfType<string>()) is { Length: > 0 } spec ? spec : "—",
                s.Devices.Count > 0 ? string.Join(" · ", s.Devices) : s.InUse is { } used ? (used ? "Dolu" : "Boş") : "—",
                s.Devices.Count > 0))];
            // The message depends only on the board and BIOS rows, so it can appear even when
            // system or processor rows were read.
            InfoMessage = Board.Count + Bios.Count == 0 ? "Anakart bilgileri (SMBIOS) okunamadı." : "";
            Refresh();
            await LoadDrivers(info);
        }
        catch (Exception ex)
        {
            InfoMessage = "Anakart bilgileri okunamadı: " + ex.Message;
            Refresh();
            // After a failed identity read, drivers are still loaded, but without board
            // information.
            await LoadDrivers(null);
        }
    }

    private async Task LoadDrivers(MotherboardInfo? info)
    {
        try
        {
            var drivers = await Task.Run(() => DriverInfo.Read(info));
            // Today is captured once so every row's age and its older-than-one-year flag use the
            // same reference date.
            var today = System.DateTime.Today;
            Drivers = drivers.Select(e => new DriverRow(
                e.Category, e.Device, e.Version ?? "—",
                e.Date is { } d ? d.ToString("dd.MM.yyyy") : "—",
                e.Date is { } d2 ? Age(d2, today) : "",
                e.Date is { } d3 && d3 < today.AddYears(-1),
                e.Url,
                new RelayCommand(_ => OpenUrl(e.Url)))).ToList();
            DriverMessage = Drivers.Count == 0 ? "Sürücü bilgileri okunamadı." : "";
        }
        catch (Exception ex)
        {
            DriverMessage = "Sürücü bilgileri okunamadı: " + ex.Message;
        }
        Refresh();
    }

    private static string Age(System.DateTime date, System.DateTime today)
    {
        // Whole months elapsed, minus one if today's day of month is earlier than the date's. For
        // a date on day 20 and today on day 10 one year later: 12 + 0 − 1 = 11, giving "11 ay
        // önce". Under one month the result is in days, and zero days gives "bugün".
        var months = (today.Year - date.Year) * 12 + today.Month - date.Month - (today.Day < date.Day ? 1 : 0);
        if (months >= 12) return $"{months / 12} yıl önce";
        if (months >= 1) return $"{months} ay önce";
        var days = (int)(today - date.Date).TotalDays;
        return days > 0 ? $"{days} gün önce" : "bugün";
    }

    private static void OpenUrl(string? url)
    {
        // Any exception from starting the shell is discarded, so a click on a driver link never
        // propagates an error.
        try { Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Example: a "Maker" with b "Maker Z1" returns "Maker Z1"; a "Maker" with b "Z1" returns
    /// "Maker Z1" by joining them.
    /// </summary>
    private static string? Join(string? a, string? b) => (a, b) switch
    {
        (null, null) => null,
        (_, null) => a!,
        (null, _) => b!,
        // Model adı üreticiyle başlıyorsa üretici tekrar edilmez.
        _ when b!.StartsWith(a!, System.StringComparison.OrdinalIgnoreCase) => b!,
        _ => $"{a} {b}",
    };

    /// <summary>Değeri olmayan DMI alanları atlanır — "Bilinmiyor" göstermek bilgi vermiyor.</summary>
    private static List<LabelValue> Present(params (string Label, string? Value)[] rows)
        => [.. rows.Where(r => r.Value is not null).Select(r => new LabelValue(r.Label, r.Value!))];
}
