/*
 * Turns per-tick hardware readings into alerts. Each call to Check walks four fixed rules, and
 * each rule pairs a settings switch and limit with a value taken from the snapshot. Per rule, it
 * tracks when the value first reached its limit and when that rule last alerted. The event fires
 * only after the value has stayed at or above its limit for SustainSeconds and the rule's
 * CooldownMinutes gap has passed.
 */
namespace SistemIzleyici.Services;

/// <summary>Kullanıcının istediği ölçülerde kalıcı eşik aşımlarını haber veren sayaç.</summary>
public sealed class AlertMonitor
{
    private AlertSettings cfg;
    private readonly Rule[] rules;

    public AlertMonitor(AlertSettings settings)
    {
        // The settings object is kept by reference and read on every Check, so edits to that same
        // instance apply on the next tick.
        cfg = settings;
        // RAM has no direct reading, so its value is used/total*100. For example, 14.4 of 16 GB
        // gives 90, which meets the default limit of 90. A missing or zero total yields null, and
        // the rule counts as not above.
        rules =
        [
            new("CpuTemp", "İşlemci sıcaklığı yüksek", "°C", s => s.CpuTempEnabled, s => s.CpuTempLimit,
                h => h.CpuTemp),
            new("GpuTemp", "Ekran kartı sıcaklığı yüksek", "°C", s => s.GpuTempEnabled, s => s.GpuTempLimit,
                h => h.GpuTemp),
            new("CpuLoad", "İşlemci kullanımı yüksek", "%", s => s.CpuLoadEnabled, s => s.CpuLoadLimit,
                h => h.CpuLoad),
            new("Ram", "Bellek kullanımı yüksek", "%", s => s.RamEnabled, s => s.RamLimit,
                h => h.RamUsedGb is { } used && h.RamTotalGb is { } total && total > 0 ? used / total * 100f : null)
        ];
    }

    public event Action<AlertEntry>? Raised;

    /// <summary>Her ölçüm turunda bir kez çağrılır.</summary>
    public void Check(HardwareSnapshot? snapshot, DateTime now)
    {
        foreach (Rule rule in rules)
        {
            double? value = snapshot is null ? null : rule.Value(snapshot);

            // Any failed condition (monitoring off, rule off, no value, value under limit) clears
            // the run start, so a single low tick restarts the sustain wait. A reading equal to
            // the limit counts as above.
            if (!(cfg.Enabled && rule.Enabled(cfg) && value is { } v && v >= rule.Limit(cfg)))
            {
                rule.AboveSince = null;
                continue;
            }

            // Only the first tick of a run sets the start. With SustainSeconds 10 and a run
            // starting at t=0, ticks up to t=9 wait, and the first tick at t≥10 may alert.
            rule.AboveSince ??= now;
            if (now - rule.AboveSince.Value < TimeSpan.FromSeconds(cfg.SustainSeconds))
            {
                continue;
            }
            // LastRaised starts at DateTime.MinValue, so the first alert is never held back. After
            // that, a rule alerts at most once per cooldown, even across separate runs.
            if (now - rule.LastRaised < TimeSpan.FromMinutes(cfg.CooldownMinutes))
            {
                continue;
            }

            rule.LastRaised = now;
            // Percent values put the sign in front (93.4 becomes "%93"), while other units follow
            // the number (as in "91 °C"). Both are rounded to whole numbers.
            string measured = rule.Unit == "%" ? $"%{v:0}" : $"{v:0} {rule.Unit}";
            string threshold = rule.Unit == "%" ? $"%{rule.Limit(cfg):0}" : $"{rule.Limit(cfg):0} {rule.Unit}";
            Raised?.Invoke(new AlertEntry(now, rule.Title, $"{measured} — {cfg.SustainSeconds} sn'dir {threshold} eşiğinin üstünde."));
        }
    }

    private sealed class Rule(
        string key, string title, string unit,
        Func<AlertSettings, bool> enabled, Func<AlertSettings, double> limit,
        Func<HardwareSnapshot, double?> value)
    {
        public string Key => key;
        public string Title => title;
        public string Unit => unit;
        public Func<AlertSettings, bool> Enabled => enabled;
        public Func<AlertSettings, double> Limit => limit;
        public Func<HardwareSnapshot, double?> Value => value;

        public DateTime? AboveSince;
        public DateTime LastRaised = DateTime.MinValue;
    }
}

public sealed record AlertEntry(DateTime Time, string Title, string Message);
