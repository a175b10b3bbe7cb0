/*
 * PanelRow carries one panel line's data. PanelRowView wraps it as a bindable object whose Id
 * stays fixed. Update copies a new row's values in and raises change notification only when
 * something actually differs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Panelde gösterilecek tek bir satırın verisi.</summary>
public sealed record PanelRow(string Id, string Label, string Value, Brush ValueBrush, string Sample);

public sealed class PanelRowView : INotifyPropertyChanged
{
    public PanelRowView(PanelRow row)
    {
        Id = row.Id;
        Label = row.Label;
        Value = row.Value;
        ValueBrush = row.ValueBrush;
        Sample = row.Sample;
    }

    /// <summary>
    /// Update never reads row.Id, so a view keeps the Id it was constructed with.
    /// </summary>
    public string Id { get; }
    public string Label { get; private set; }
    public string Value { get; private set; }
    public Brush ValueBrush { get; private set; }
    public string Sample { get; private set; }

    public void Update(PanelRow row)
    {
        // The brush is compared by reference, so a new Brush instance with the same colour still
        // counts as a change and triggers notification.
        if (Label == row.Label && Value == row.Value &&
            ReferenceEquals(ValueBrush, row.ValueBrush) && Sample == row.Sample)
        {
            return;
        }

        Label = row.Label;
        Value = row.Value;
        ValueBrush = row.ValueBrush;
        Sample = row.Sample;
        // An empty property name tells bindings that every property may have changed, so one event
        // covers all four values.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Sabitli maddeler listesindeki bir satır.</summary>
public sealed record PinListRow(string Id, string Label, bool CanMoveUp, bool CanMoveDown);

/// <summary>Panel satırlarının üretildiği kaynak veriler.</summary>
public sealed record PinSource(HardwareSnapshot? Snapshot, IReadOnlyList<DiskInfo>? Disks, double? Fps);
