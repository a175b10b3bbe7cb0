using System.ComponentModel;

namespace SistemIzleyici.ViewModels;

/// <summary>Sekmelerin ortak tabanı: sabitleme panosu, toplu bildirim ve değer biçimleri.</summary>
public abstract class TabViewModelBase(PinBoard pins) : INotifyPropertyChanged
{
    public PinBoard Pins { get; } = pins;

    /// <summary>Boş ad her özelliğin değiştiğini bildirir; sekmeler her güncellemeden sonra çağırır.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    protected static string Mhz(float? value) => value is { } v ? $"{v:0} MHz" : "—";
    protected static string Percent(float? value) => value is { } v ? $"%{v:0}" : "—";
    protected static string Temp(float? value) => value is { } v ? $"{v:0} °C" : "—";
    protected static string Watts(float? value) => value is { } v ? $"{v:0.0} W" : "—";

    public event PropertyChangedEventHandler? PropertyChanged;
}
