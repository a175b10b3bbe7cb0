/*
 * Checks NetworkMonitor's two-read rate logic on whatever adapters the machine has, and its rate
 * and byte formatting at each unit step under the invariant culture. Rate formatting reads the
 * static RateInBytes switch, so each case sets it and the culture and puts both back afterwards.
 */
using System.Globalization;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

public sealed class NetworkMonitorTests
{
    [Fact]
    public void Read_Twice_FirstGivesZeroRates_TotalsAreAdapterSums()
    {
        // Loopback is skipped, so this machine may list few adapters or none.
        var monitor = new NetworkMonitor();

        // The first Read has no earlier sample, so every rate is 0. The second, 50 ms later, gives
        // rates that can't be negative and totals equal to the adapter sums.
        var first = monitor.Read();
        Thread.Sleep(50);
        var second = monitor.Read();

        Assert.All(first.Adapters, a => Assert.Equal((0.0, 0.0), (a.DownBytesPerSec, a.UpBytesPerSec)));
        Assert.Equal((0.0, 0.0), (first.DownBytesPerSec, first.UpBytesPerSec));
        Assert.All(second.Adapters, a => Assert.True(a.DownBytesPerSec >= 0 && a.UpBytesPerSec >= 0));
        Assert.Equal(second.Adapters.Sum(a => a.DownBytesPerSec), second.DownBytesPerSec);
        Assert.Equal(second.Adapters.Sum(a => a.UpBytesPerSec), second.UpBytesPerSec);
        Assert.Equal(second.Adapters.Sum(a => a.ReceivedBytes), second.ReceivedBytes);
        Assert.Equal(second.Adapters.Sum(a => a.SentBytes), second.SentBytes);
    }

    /// <summary>
    /// Bits are bytes × 8 and step by 1000: 124 B/s is 992 bit, and 125 B/s is 1000 bit, shown as 1
    /// Kbit. Bytes also step by 1000. The decimals grow from none to one to two as the unit goes
    /// up.
    /// </summary>
    [Theory]
    [InlineData(false, 124.0, "992 bit/sn")]
    [InlineData(false, 125.0, "1 Kbit/sn")]
    [InlineData(false, 1_500_000.0, "12.0 Mbit/sn")]
    [InlineData(false, 125_000_000.0, "1.00 Gbit/sn")]
    [InlineData(true, 999.0, "999 B/sn")]
    [InlineData(true, 1000.0, "1 KB/sn")]
    [InlineData(true, 2_500_000.0, "2.5 MB/sn")]
    [InlineData(true, 1e9, "1.00 GB/sn")]
    public void FormatRate_BitsOrBytes_AtUnitSteps(bool inBytes, double bytesPerSec, string expected)
    {
        var (oldUnit, oldCulture) = (NetworkMonitor.RateInBytes, CultureInfo.CurrentCulture);
        try
        {
            (NetworkMonitor.RateInBytes, CultureInfo.CurrentCulture) = (inBytes, CultureInfo.InvariantCulture);
            Assert.Equal(expected, NetworkMonitor.FormatRate(bytesPerSec));
        }
        finally
        {
            (NetworkMonitor.RateInBytes, CultureInfo.CurrentCulture) = (oldUnit, oldCulture);
        }
    }

    /// <summary>
    /// Sizes step by 1024: 1024 is 1 KB, 1 048 576 is 1.0 MB and 1.5 × 1024³ is 1.50 GB.
    /// </summary>
    [Theory]
    [InlineData(1023.0, "1023 B")]
    [InlineData(1024.0, "1 KB")]
    [InlineData(1_048_576.0, "1.0 MB")]
    [InlineData(1_610_612_736.0, "1.50 GB")]
    [InlineData(1_099_511_627_776.0, "1.00 TB")]
    public void FormatBytes_AtUnitSteps(double bytes, string expected)
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, NetworkMonitor.FormatBytes(bytes)); }
        finally { CultureInfo.CurrentCulture = old; }
    }
}
