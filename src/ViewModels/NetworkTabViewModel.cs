/*
 * Turns network readings into display strings and row lists for the network tab. Apply takes the
 * adapter totals and ApplyApps takes the per-application monitor. Each replaces its row list only
 * when SequenceEqual reports a difference, and then calls the base Refresh.
 */
using System.Collections.Generic;
using System.Linq;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Ağ sekmesinin görünüm modeli: toplamlar, bağdaştırıcılar ve uygulama başına kullanım.</summary>
public sealed class NetworkTabViewModel : TabViewModelBase
{
    /// <summary>Uygulama başına tablo en fazla bu kadar satır gösterir.</summary>
    public const int MaxAppRows = 15;

    public string Down { get; private set; } = "—";
    public string Up { get; private set; } = "—";
    public string Received { get; private set; } = "—";
    public string Sent { get; private set; } = "—";
    public string AdapterCount { get; private set; } = "—";
    public IReadOnlyList<NetAdapterRow> Adapters { get; private set; } = [];
    public IReadOnlyList<NetAppRow> Apps { get; private set; } = [];
    /// <summary>Tablonun neden boş olduğunu (veya ölçüm sırasını) anlatan mesaj; veri varken boştur.</summary>
    public string AppMessage { get; private set; } = "Ölçüm başlatılıyor…";

    /// <summary>Sekmedeki hız testi.</summary>
    public SpeedTestViewModel Speed { get; } = new();

    public NetworkTabViewModel(PinBoard pins) : base(pins) { }

    /// <summary>
    /// Rates and byte counts are formatted by NetworkMonitor, and empty IPv4, gateway and DNS
    /// strings are shown as "—".
    /// </summary>
    public void Apply(NetworkTotals net)
    {
        Down = NetworkMonitor.FormatRate(net.DownBytesPerSec);
        Up = NetworkMonitor.FormatRate(net.UpBytesPerSec);
        Received = NetworkMonitor.FormatBytes(net.ReceivedBytes);
        Sent = NetworkMonitor.FormatBytes(net.SentBytes);
        AdapterCount = net.Adapters.Count.ToString();
        var rows = net.Adapters.Select(a => new NetAdapterRow(
            a.Name, a.Description, a.Type, LinkSpeed(a.SpeedBitsPerSec),
            Or(a.IPv4), Or(a.Gateway), Or(a.Dns), a.Mac,
            NetworkMonitor.FormatRate(a.DownBytesPerSec), NetworkMonitor.FormatRate(a.UpBytesPerSec),
            NetworkMonitor.FormatBytes(a.ReceivedBytes), NetworkMonitor.FormatBytes(a.SentBytes))).ToList();
        // The existing list instance is kept when SequenceEqual finds every row equal, so Adapters
        // gets a new reference only when its content differs.
        if (!rows.SequenceEqual(Adapters))
        {
            Adapters = rows;
        }

        // Refresh runs even when the list is unchanged, because the speed and total strings above
        // may have changed.
        Refresh();
    }

    /// <summary>Mesaj kutusu görünür mü?</summary>
    public bool HasAppMessage => AppMessage.Length > 0;

    /// <summary>
    /// The Running status and any status not listed fall to the empty message. Rows are built only
    /// while Running and are capped at MaxAppRows through GetTop. Any other status yields an empty
    /// list.
    /// </summary>
    public void ApplyApps(ProcessNetworkMonitor monitor)
    {
        AppMessage = monitor.Status switch
        {
            ProcessNetworkStatus.NotElevated => "Uygulama başına kullanım için yönetici olarak çalıştırın.",
            ProcessNetworkStatus.AlreadyRunning => "Uygulama başına ölçüm başka bir Sistem İzleyici penceresinde çalışıyor.",
            ProcessNetworkStatus.Failed => $"Uygulama başına ölçüm başlatılamadı: {monitor.Error}",
            ProcessNetworkStatus.NotStarted => "Ölçüm başlatılıyor…",
            _ => "",
        };

        var rows = monitor.Status == ProcessNetworkStatus.Running
            ? monitor.GetTop(MaxAppRows)
                .Select(u => new NetAppRow(u.Name,
                    NetworkMonitor.FormatRate(u.DownBytesPerSec), NetworkMonitor.FormatRate(u.UpBytesPerSec),
                    NetworkMonitor.FormatBytes(u.ReceivedBytes), NetworkMonitor.FormatBytes(u.SentBytes)))
                .ToList()
            : new List<NetAppRow>();
        // A running monitor with no rows would otherwise leave the message empty. This override
        // keeps HasAppMessage true so the empty table is explained.
        if (monitor.Status == ProcessNetworkStatus.Running && rows.Count == 0)
        {
            AppMessage = "Şu an ağ kullanan uygulama yok.";
        }

        if (!rows.SequenceEqual(Apps))
        {
            Apps = rows;
        }

        Refresh();
    }

    private static string Or(string value) => value.Length > 0 ? value : "—";

    /// <summary>
    /// For example, 2_500_000_000 becomes "2.5 Gbit/sn" and 100_000_000 becomes "100 Mbit/sn".
    /// 999_999_999 rounds to "1000 Mbit/sn" because it stays below the Gbit threshold. Zero or a
    /// negative value gives "—".
    /// </summary>
    private static string LinkSpeed(long bitsPerSec) => bitsPerSec <= 0 ? "—"
        : bitsPerSec >= 1_000_000_000 ? $"{bitsPerSec / 1e9:0.#} Gbit/sn"
        : $"{bitsPerSec / 1e6:0} Mbit/sn";
}
