/*
 * Drives AlertMonitor with made-up snapshots at chosen times and collects what its Raised event
 * delivers. The tests check that a limit must hold for the whole sustain time before an alert,
 * that a dip or a missing reading restarts that wait, and that the cooldown after an alert
 * silences even a new streak. They also check that switched-off rules stay quiet. Each test builds
 * its own monitor, so no state carries over between them.
 */
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

public sealed class AlertMonitorTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0);

    /// <summary>
    /// Fills only the CPU temperature and the RAM used and total positions of the snapshot; every
    /// other reading stays null.
    /// </summary>
    private static HardwareSnapshot Snap(float? cpuTemp, float? ramUsed = null, float? ramTotal = null) =>
        new(null, null, cpuTemp, null, null, null, ramUsed, ramTotal, null, null, null);

    // Default settings: CPU 90 °C, RAM %90, 10 s sustain, 5 min cooldown.
    private static (AlertMonitor Monitor, List<AlertEntry> Raised) Create(AlertSettings? settings = null)
    {
        var monitor = new AlertMonitor(settings ?? new AlertSettings());
        List<AlertEntry> raised = [];
        monitor.Raised += raised.Add;
        return (monitor, raised);
    }

    [Fact]
    public void RaisesOnlyAfterSustainTime()
    {
        var (monitor, raised) = Create();

        monitor.Check(Snap(95), T0);
        monitor.Check(Snap(95), T0.AddSeconds(9));
        Assert.Empty(raised);
        // Exactly 10 s after the first high reading is enough, so the sustain check includes its
        // boundary.
        monitor.Check(Snap(95), T0.AddSeconds(10));

        var entry = Assert.Single(raised);
        Assert.Equal((T0.AddSeconds(10), "İşlemci sıcaklığı yüksek"), (entry.Time, entry.Title));
        Assert.Equal("95 °C — 10 sn'dir 90 °C eşiğinin üstünde.", entry.Message);
    }

    [Fact]
    public void SilentWithinCooldown_EvenForANewStreak()
    {
        var (monitor, raised) = Create();
        monitor.Check(Snap(95), T0);
        monitor.Check(Snap(95), T0.AddSeconds(10));

        // The first alert came at 0:10, so the cooldown runs to 5:10. The dip at 3:00 and the new
        // streak from 4:00 can't raise before then, and 5:09 is still one second short.
        monitor.Check(Snap(95), T0.AddMinutes(2));
        monitor.Check(Snap(50), T0.AddMinutes(3));
        monitor.Check(Snap(95), T0.AddMinutes(4));
        monitor.Check(Snap(95), T0.AddMinutes(5).AddSeconds(9));
        Assert.Single(raised);
        monitor.Check(Snap(95), T0.AddMinutes(5).AddSeconds(10));

        Assert.Equal(2, raised.Count);
    }

    [Fact]
    public void DipRestartsTheWait()
    {
        var (monitor, raised) = Create();

        monitor.Check(Snap(95), T0);
        // The streak restarts at 8 s. The null at 12 s then restarts it again from 14 s, so 10 s
        // of high readings are first reached at 24 s.
        monitor.Check(Snap(80), T0.AddSeconds(5));
        monitor.Check(Snap(95), T0.AddSeconds(8));
        monitor.Check(Snap(null), T0.AddSeconds(12));   // a missing reading is a dip too
        monitor.Check(Snap(95), T0.AddSeconds(14));
        monitor.Check(Snap(95), T0.AddSeconds(23));
        Assert.Empty(raised);
        monitor.Check(Snap(95), T0.AddSeconds(24));

        Assert.Single(raised);
    }

    [Fact]
    public void RamRule_UsesPercentOfTotal()
    {
        var (monitor, raised) = Create();

        // 15 of 16 GB is 93.75 %, shown rounded as %94 and above the default %90 limit.
        monitor.Check(Snap(null, 15, 16), T0);
        monitor.Check(Snap(null, 15, 16), T0.AddSeconds(10));

        var entry = Assert.Single(raised);
        Assert.Equal(("Bellek kullanımı yüksek", "%94 — 10 sn'dir %90 eşiğinin üstünde."), (entry.Title, entry.Message));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void SwitchedOff_NeverRaises(bool enabled, bool cpuTempEnabled)
    {
        var (monitor, raised) = Create(new AlertSettings { Enabled = enabled, CpuTempEnabled = cpuTempEnabled, RamEnabled = false });

        for (int s = 0; s <= 600; s += 30) monitor.Check(Snap(105), T0.AddSeconds(s));

        Assert.Empty(raised);
    }
}
