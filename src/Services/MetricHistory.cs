using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;

namespace SistemIzleyici.Services;

/// <summary>
/// Fixed-capacity ring buffer of samples. Chronological reads are O(1); adding is amortized O(1),
/// so a history full of per-process series never shifts arrays the way a List + RemoveAt(0) would.
/// </summary>
public sealed class MetricSeries
{
    private Sample[] _buffer;
    private int _start;

    public MetricSeries(string name, Color color, int capacity)
    {
        Name = name;
        Color = color;
        // A capacity below 2, including zero or a negative value, is raised to 2.
        _buffer = new Sample[Math.Max(2, capacity)];

        Brush = new SolidColorBrush(color);
        Brush.Freeze();
        // Area under the curve.
        FillBrush = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B));
        FillBrush.Freeze();
    }

    public string Name { get; }
    public Color Color { get; }
    public Brush Brush { get; }
    public Brush FillBrush { get; }

    public int Count { get; private set; }
    /// <summary>
    /// Index 0 is the oldest sample and Count - 1 is the newest, whatever _start is.
    /// </summary>
    public double? this[int index] => At(index).Value;
    public long Timestamp(int index) => At(index).Timestamp;

    private Sample At(int index) => _buffer[(_start + index) % _buffer.Length];
    public double? Latest => Count == 0 ? null : this[Count - 1];

    // ── History buffering ───────────────────────────────────────────────

    /// <summary>
    /// Appends a point, overwriting the oldest once the buffer is full. Timestamps are the
    /// Stopwatch's — monotonic, immune to clock changes.
    /// </summary>
    public void Push(double? value, long timestamp)
    {
        // NaN and infinities are stored as gaps (null), so Max and Average never see them.
        if (value is { } v && !double.IsFinite(v)) value = null;

        if (Count < _buffer.Length)
        {
            _buffer[(_start + Count) % _buffer.Length] = new(value, timestamp);
            Count++;
            return;
        }

        // When the buffer is full, the oldest slot is overwritten and _start moves on, so Count
        // stays at capacity.
        _buffer[_start] = new(value, timestamp);
        _start = (_start + 1) % _buffer.Length;
    }

    public void Resize(int capacity)
    {
        capacity = Math.Max(2, capacity);
        if (capacity == _buffer.Length) return;

        var kept = Math.Min(Count, capacity);
        var buffer = new Sample[capacity];
        // Keeps the newest samples. For example, with Count 10 and capacity 4, At(6) through At(9)
        // are copied to slots 0 to 3.
        for (var i = 0; i < kept; i++) buffer[i] = At(Count - kept + i);

        _buffer = buffer;
        _start = 0;
        Count = kept;
    }

    /// <summary>Drops samples older than <paramref name="timestamp"/> — used when the window narrows.</summary>
    public void TrimBefore(long timestamp)
    {
        // Only the oldest sample is checked, so this relies on timestamps being pushed in
        // non-decreasing order. Trimming stops at the first sample inside the window.
        while (Count > 0 && _buffer[_start].Timestamp < timestamp)
        {
            _start = (_start + 1) % _buffer.Length;
            Count--;
        }
    }

    /// <summary>Rescales every value (MB/s ↔ Mbit/s keeps the recorded history).</summary>
    public void Scale(double factor)
    {
        for (var i = 0; i < Count; i++)
        {
            var slot = (_start + i) % _buffer.Length;
            var sample = _buffer[slot];
            // Null gaps stay null, because multiplying null by the factor still gives null.
            _buffer[slot] = sample with { Value = sample.Value * factor };
        }
    }

    public double? Max()
    {
        double? max = null;
        for (var i = 0; i < Count; i++) if (this[i] is { } v && (max is null || v > max)) max = v;
        return max;
    }

    public double? Average()
    {
        double sum = 0;
        var n = 0;
        for (var i = 0; i < Count; i++)
            if (this[i] is { } v) { sum += v; n++; }
        // Returns null when the series is empty or every sample is a gap.
        return n == 0 ? null : sum / n;
    }

    private readonly record struct Sample(double? Value, long Timestamp);
}

public sealed class MetricHistory
{
    // Fixed palette mirroring the dashboard accents (CPU blue, GPU green, etc.).
    private static readonly Color Blue = Color.FromRgb(0x77, 0xB7, 0xFF);
    private static readonly Color Green = Color.FromRgb(0x75, 0xE2, 0xA0);
    private static readonly Color Orange = Color.FromRgb(0xFF, 0xBB, 0x76);
    private static readonly Color Red = Color.FromRgb(0xF7, 0x80, 0x9B);
    private static readonly Color Purple = Color.FromRgb(0xBE, 0xA3, 0xFF);
    private static readonly Color Teal = Color.FromRgb(0x46, 0xDD, 0xD0);
    private static readonly Color Yellow = Color.FromRgb(0xF9, 0xCE, 0x75);

    public MetricHistory(int historyMinutes)
    {
        // Sized for the sampler's fastest rate so a faster rate never outgrows the buffer.
        var capacity = CapacityFor(historyMinutes);
        // The window covers 60L × Frequency ticks per minute. The long arithmetic matters because
        // at a 10 MHz frequency, 10 minutes is 6,000,000,000 ticks, which is beyond the int range.
        _durationTicks = DurationTicks(historyMinutes);

        CpuLoad = new("İşlemci", Blue, capacity);
        GpuLoad = new("Ekran kartı", Green, capacity);
        CpuTemp = new("İşlemci", Orange, capacity);
        GpuTemp = new("Ekran kartı", Red, capacity);
        Ram = new("Bellek", Purple, capacity);
        CpuClock = new("En yüksek çekirdek", Blue, capacity);
        CpuPower = new("İşlemci paketi", Orange, capacity);
        GpuPower = new("Ekran kartı", Green, capacity);
        GpuClock = new("Çekirdek", Green, capacity);
        GpuMemClock = new("Bellek", Teal, capacity);
        Vram = new("VRAM", Teal, capacity);
        NetDown = new("İndirme", Teal, capacity);
        NetUp = new("Yükleme", Yellow, capacity);

        // A series missing from All is never trimmed or resized.
        All = [CpuLoad, GpuLoad, CpuTemp, GpuTemp, Ram, CpuClock, CpuPower, GpuPower, GpuClock, GpuMemClock, Vram, NetDown, NetUp];

        // Each chart redraws only its own views: sharing one enumerable would repaint every
        // visible chart (and re-run all their path math) on every sample.
        LoadChart = [CpuLoad, GpuLoad];
        TempChart = [CpuTemp, GpuTemp];
        RamChart = [Ram];
        NetChart = [NetDown, NetUp];

        // The popup charts each get a list of their own.
        CpuLoadChart = [CpuLoad];
        CpuClockChart = [CpuClock];
        PowerChart = [CpuPower, GpuPower];
        GpuLoadChart = [GpuLoad, Vram];
        GpuClockChart = [GpuClock, GpuMemClock];
    }

    public MetricSeries CpuLoad { get; }
    public MetricSeries GpuLoad { get; }
    public MetricSeries CpuTemp { get; }
    public MetricSeries GpuTemp { get; }
    public MetricSeries Ram { get; }
    public MetricSeries CpuClock { get; }
    public MetricSeries CpuPower { get; }
    public MetricSeries GpuPower { get; }
    public MetricSeries GpuClock { get; }
    public MetricSeries GpuMemClock { get; }
    public MetricSeries Vram { get; }
    public MetricSeries NetDown { get; }
    public MetricSeries NetUp { get; }

    public IReadOnlyList<MetricSeries> All { get; }
    public IReadOnlyList<MetricSeries> LoadChart { get; }
    public IReadOnlyList<MetricSeries> TempChart { get; }
    public IReadOnlyList<MetricSeries> RamChart { get; }
    public IReadOnlyList<MetricSeries> NetChart { get; }
    public IReadOnlyList<MetricSeries> CpuLoadChart { get; }
    public IReadOnlyList<MetricSeries> CpuClockChart { get; }
    public IReadOnlyList<MetricSeries> PowerChart { get; }
    public IReadOnlyList<MetricSeries> GpuLoadChart { get; }
    public IReadOnlyList<MetricSeries> GpuClockChart { get; }

    /// <summary>Samples the fastest rate needs to cover the window, plus margin for boundaries.</summary>
    private static int CapacityFor(int historyMinutes) =>
        historyMinutes * 60_000 / PanelSettings.IntervalChoices.Min() + 1;

    /// <summary>Window length in Stopwatch ticks.</summary>
    private static long DurationTicks(int historyMinutes) =>
        historyMinutes * 60L * System.Diagnostics.Stopwatch.Frequency;

    private long _durationTicks;

    public void SetDuration(int historyMinutes)
    {
        var capacity = CapacityFor(historyMinutes);
        _durationTicks = DurationTicks(historyMinutes);
        var cutoff = Stopwatch.GetTimestamp() - _durationTicks;
        foreach (var series in All)
        {
            series.TrimBefore(cutoff);
            // Trimming runs first, so Resize counts only samples still inside the new window.
            series.Resize(capacity);
        }
    }

    public void ConvertNetwork(bool toBytes)
    {
        // Stored in the current chart unit; switching unit rescales without losing the recorded window.
        var factor = toBytes ? 1.0 / 8.0 : 8.0;
        NetDown.Scale(factor);
        NetUp.Scale(factor);
    }

    /// <summary>
    /// Records one sample in every series, stamped with <see cref="Stopwatch.GetTimestamp"/>,
    /// after dropping samples that fell out of the window.
    /// </summary>
    public void Record(HardwareSnapshot? s, NetworkTotals? net)
    {
        var timestamp = Stopwatch.GetTimestamp();
        var oldest = timestamp - _durationTicks;
        // Every series is trimmed to the same cutoff before the new point is added, so all series
        // cover the same window.
        foreach (var series in All) series.TrimBefore(oldest);

        // Every series gets a point on every call, even when s is null, which leaves a gap. This
        // keeps all series aligned by index and timestamp.
        CpuLoad.Push(s?.CpuLoad, timestamp);
        GpuLoad.Push(s?.GpuLoad, timestamp);
        CpuTemp.Push(s?.CpuTemp, timestamp);
        GpuTemp.Push(s?.GpuTemp, timestamp);
        // The total > 0 check avoids dividing by zero. For example, 8 GB used of 16 GB gives 50.
        Ram.Push(s is { RamUsedGb: { } used, RamTotalGb: { } total } && total > 0
            ? used / total * 100f : null, timestamp);

        CpuClock.Push(s?.Cpu?.CoreClocksMhz.Max(), timestamp);
        CpuPower.Push(s?.Cpu?.PackagePowerW, timestamp);
        GpuPower.Push(s?.Gpu?.PowerW, timestamp);
        GpuClock.Push(s?.Gpu?.CoreClockMhz, timestamp);
        GpuMemClock.Push(s?.Gpu?.MemoryClockMhz, timestamp);
        Vram.Push(s?.Gpu is { VramUsedMb: { } vused, VramTotalMb: { } vtotal } && vtotal > 0
            ? vused / vtotal * 100f : null, timestamp);

        // Values are stored in the current chart unit, which ConvertNetwork keeps consistent when
        // the unit changes.
        NetDown.Push(net is null ? null : NetworkMonitor.ToChartUnit(net.DownBytesPerSec), timestamp);
        NetUp.Push(net is null ? null : NetworkMonitor.ToChartUnit(net.UpBytesPerSec), timestamp);
    }
}
