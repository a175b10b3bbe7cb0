/*
 * Samples the byte counters of each active network interface that is neither loopback nor tunnel
 * and turns the change since the previous sample into per-second download and upload rates. Each
 * result also carries the interface's IPv4, gateway, DNS and MAC details, and the results are
 * summed into totals. Read keeps the last counters per interface and a stopwatch between calls,
 * both guarded by one lock, so rates come from two successive calls and the first call reports
 * zero. Static helpers convert and format rates and byte totals, with the rate unit chosen by one
 * shared static switch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace SistemIzleyici.Services;

/// <summary>Bir ağ arayüzüne ait anlık durum ve toplam sayaçlar.</summary>
public sealed record NetAdapterInfo(
    string Id,
    string Name,
    string Description,
    string Type,
    long SpeedBitsPerSec,
    string IPv4,
    string Gateway,
    string Dns,
    string Mac,
    double DownBytesPerSec,
    double UpBytesPerSec,
    long ReceivedBytes,
    long SentBytes);

/// <summary>Tüm etkin ağ arayüzlerinin toplu anlık değeri.</summary>
public sealed record NetworkTotals(
    double DownBytesPerSec,
    double UpBytesPerSec,
    long ReceivedBytes,
    long SentBytes,
    IReadOnlyList<NetAdapterInfo> Adapters);

/// <summary>
/// Ağ arayüzlerindeki toplam alınan/gönderilen bayt sayaçlarını okuyup aralık
/// süresine göre anlık hızı türetir.
/// </summary>
public sealed class NetworkMonitor
{
    // Önceki örnek: arayüz Id'si başına alınan/gönderilen bayt.
    private readonly Dictionary<string, (long rx, long tx)> _previous = new();
    /// <summary>
    /// Measures the interval between successive Read calls; it is not running until the first Read
    /// restarts it.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Makes the clock restart, the rate computation and the update of _previous happen as one step
    /// when Read is called concurrently.
    /// </summary>
    private readonly object _lock = new();

    public NetworkTotals Read()
    {
        lock (_lock)
        {
            // On the first call the clock is not running, so elapsed is 0 and every rate stays 0;
            // Restart then begins the interval for the next call.
            double elapsed = _clock.IsRunning ? _clock.Elapsed.TotalSeconds : 0;
            _clock.Restart();

            var adapters = new List<NetAdapterInfo>();
            var seen = new HashSet<string>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var nt = nic.NetworkInterfaceType;
                if (nt == NetworkInterfaceType.Loopback || nt == NetworkInterfaceType.Tunnel) continue;
                // Sanal filtre/yedek bağdaşıkları ("Ad -NNNN" ile biter) gerçek kartı
                // gölgelememesi için atlanır.
                if (IsFilterBinding(nic)) continue;

                long rx, tx;
                IPInterfaceProperties ip;
                // Counters and IP properties are read together, so an interface that fails either
                // query is skipped whole rather than reported half-filled.
                try
                {
                    var stats = nic.GetIPStatistics();
                    rx = stats.BytesReceived;
                    tx = stats.BytesSent;
                    ip = nic.GetIPProperties();
                }
                catch (NetworkInformationException)
                {
                    continue; // Sayaç okunamayan/kaybolan arayüz atlanır.
                }

                double downBps = 0, upBps = 0;
                // A rate needs both a positive interval and an earlier sample for the same Id, so
                // an interface seen for the first time reports 0 on that call. Example: rx rising
                // from 1,000,000 to 3,500,000 over 2.5 s gives 1,000,000 B/s.
                if (elapsed > 0 && _previous.TryGetValue(nic.Id, out var prev))
                {
                    // A counter that decreased since the last sample yields 0 instead of a
                    // negative rate.
                    downBps = Math.Max(0, rx - prev.rx) / elapsed;
                    upBps = Math.Max(0, tx - prev.tx) / elapsed;
                }
                // The new counters are stored even when no rate was computed, so they become the
                // baseline for the next call.
                _previous[nic.Id] = (rx, tx);
                // Ids recorded here decide which entries survive the pruning after the loop.
                seen.Add(nic.Id);

                // Addresses, gateways and DNS servers are filtered to IPv4 and joined with ", ";
                // an interface with none gets an empty string, which the later ordering tests
                // through Gateway.Length.
                adapters.Add(new NetAdapterInfo(
                    nic.Id,
                    nic.Name,
                    nic.Description,
                    TypeName(nic.NetworkInterfaceType),
                    nic.Speed,
                    string.Join(", ", ip.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString())),
                    string.Join(", ", ip.GatewayAddresses.Where(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(g => g.Address.ToString())),
                    string.Join(", ", ip.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(d => d.ToString())),
                    FormatMac(nic.GetPhysicalAddress()),
                    downBps,
                    upBps,
                    rx,
                    tx));
            }

            // Kapanmış arayüzleri önbellekten temizle (bellek sızıntısı önlemi).
            foreach (var stale in _previous.Keys.Where(k => !seen.Contains(k)).ToList())
                _previous.Remove(stale);

            // Gateway'i olanlar sırada öne çıkar — bunlar gerçek ana arayüzlerdir.
            adapters = adapters.OrderByDescending(a => a.Gateway.Length > 0).ThenByDescending(a => a.ReceivedBytes).ToList();

            // Totals cover only the interfaces that passed the filters above.
            return new NetworkTotals(
                adapters.Sum(a => a.DownBytesPerSec),
                adapters.Sum(a => a.UpBytesPerSec),
                adapters.Sum(a => a.ReceivedBytes),
                adapters.Sum(a => a.SentBytes),
                adapters);
        }
    }

    /// <summary>
    /// Both conditions must hold: the description ends in a hyphen followed by exactly four digits,
    /// and the name contains a hyphen.
    /// </summary>
    private static bool IsFilterBinding(NetworkInterface nic)
    {
        // Sanal arayüzler "Ad -NNNN" formatında olur.
        return Regex.IsMatch(nic.Description, @"-\d{4}$") && nic.Name.Contains('-');
    }

    /// <summary>
    /// The four Ethernet variants share one label and the two mobile PPP types share another; any
    /// other type falls back to its enum name.
    /// </summary>
    private static string TypeName(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "Ethernet",
        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
        NetworkInterfaceType.Ppp => "PPP",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "Mobil",
        _ => type.ToString()
    };

    private static string FormatMac(PhysicalAddress address)
    {
        var bytes = address.GetAddressBytes();
        // Each byte becomes two uppercase hex digits joined by colons, so six bytes give a form
        // like "00:1A:2B:3C:4D:5E"; an empty address shows a dash.
        return bytes.Length == 0 ? "—" : string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>Toplam hız birimi: true → MB/sn, false → Mbit/sn.</summary>
    public static bool RateInBytes { get; set; }

    /// <summary>Grafik ve özet için seçili toplam hız biriminin etiketi.</summary>
    public static string RateUnit => RateInBytes ? "MB/sn" : "Mbit/sn";

    /// <summary>Grafik değeri: seçili toplam hız birimine çevrilmiş anlık değer.</summary>
    public static double ToChartUnit(double bytesPerSec)
        => RateInBytes ? bytesPerSec / 1e6 : bytesPerSec * 8 / 1e6;

    /// <summary>Verilen hız, seçili birimle (Bit/Byte) biçimlenen dize.</summary>
    public static string FormatRate(double bytesPerSec)
    {
        // Byte mode uses 1000-based steps: 2,500,000 B/s reaches the second branch and prints 2.5
        // MB/sn.
        if (RateInBytes)
        {
            if (bytesPerSec >= 1e9) return $"{bytesPerSec / 1e9:0.00} GB/sn";
            if (bytesPerSec >= 1e6) return $"{bytesPerSec / 1e6:0.0} MB/sn";
            if (bytesPerSec >= 1e3) return $"{bytesPerSec / 1e3:0} KB/sn";
            return $"{bytesPerSec:0} B/sn";
        }
        // Bit mode multiplies by 8 first: 2,500,000 B/s becomes 20,000,000 bits and prints 20.0
        // Mbit/sn.
        double bits = bytesPerSec * 8;
        if (bits >= 1e9) return $"{bits / 1e9:0.00} Gbit/sn";
        if (bits >= 1e6) return $"{bits / 1e6:0.0} Mbit/sn";
        if (bits >= 1e3) return $"{bits / 1e3:0} Kbit/sn";
        return $"{bits:0} bit/sn";
    }

    /// <summary>Toplam (kümülatif) alınan/gönderilen miktarı biçimleler.</summary>
    public static string FormatBytes(double bytes)
    {
        // Unlike rates, totals use 1024-based steps: 1,572,864 bytes is 1.5 × 1024², so it prints
        // 1.5 MB.
        if (bytes >= 1024.0 * 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024 * 1024):0.00} TB";
        if (bytes >= 1024.0 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
        if (bytes >= 1024.0 * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        if (bytes >= 1024.0) return $"{bytes / 1024.0:0} KB";
        return $"{bytes:0} B";
    }
}
