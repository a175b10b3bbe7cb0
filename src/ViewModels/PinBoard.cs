using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>
/// Tek bir maddenin sabitlenmiş olup olmadığını tutan nesne; her kimlik için tek örnek kullanılır.
/// </summary>
public sealed class PinSlot : INotifyPropertyChanged
{
    internal PinSlot(string id, bool isPinned, System.Action<string> toggle)
    {
        Id = id;
        IsPinned = isPinned;
        // The command captures this slot's id and forwards to the toggle delegate it is given.
        Toggle = new RelayCommand(_ => toggle(id));
    }

    public string Id { get; }

    /// <summary>Maddenin şu an sabitli olup olmadığı.</summary>
    public bool IsPinned { get; private set; }

    public string ToolTip => IsPinned ? "Panelden kaldır" : "Panele sabitle";
    public ICommand Toggle { get; }

    internal void SetPinned(bool value)
    {
        if (IsPinned == value) return;
        IsPinned = value;
        // An empty property name marks every property as changed, so ToolTip refreshes along with
        // IsPinned.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Panele sabitlenen maddelerin kimlik listesini yönetir; görünür sabitli madde sayısı
/// en fazla <see cref="MaxPins"/> olabilir.
/// </summary>
public sealed class PinBoard
{
    public const int MaxPins = 10;
    private readonly List<string> _ids;
    private readonly Func<string, bool> _isAvailable;
    private readonly Dictionary<string, PinSlot> _slots = [];

    public PinBoard(List<string> ids, Func<string, bool> isAvailable)
    {
        // The list is kept by reference, not copied, so every edit below also changes the caller's
        // list.
        _ids = ids;
        _isAvailable = isAvailable;
    }

    public event System.Action? Changed;
    public event System.Action? LimitReached;

    /// <summary>Kimlik için her zaman <b>aynı</b> örneği verir (bkz. <see cref="PinSlot"/>).</summary>
    public PinSlot this[string id]
    {
        get
        {
            if (!_slots.TryGetValue(id, out var slot))
            {
                // Only one slot is created per id, so OnChanged can update every binding that
                // shares it.
                _slots[id] = slot = new PinSlot(id, _ids.Contains(id), Toggle);
            }

            return slot;
        }
    }

    /// <summary>Sabitli maddeler arasında v2 disk kimliği var mı?</summary>
    public bool HasDiskPins => _ids.Any(id => id.StartsWith(PinCatalog.DiskPrefix, System.StringComparison.Ordinal));

    /// <summary>Şu an kullanılabilir olan sabitli kimlikler, sabitleme sırasıyla.</summary>
    public List<string> Visible() => _ids.Where(_isAvailable).ToList();

    public void Toggle(string id)
    {
        // Unpinning is always allowed. The limit counts only visible ids, so pins that are not
        // currently available do not count toward MaxPins.
        if (_ids.Remove(id)) { OnChanged(); return; }
        if (Visible().Count >= MaxPins) { LimitReached?.Invoke(); return; }
        _ids.Add(id);
        OnChanged();
    }

    /// <summary>Maddeyi sabitlerden kaldırır; sabitli değilse bir şey yapmaz.</summary>
    public void Remove(string id)
    {
        if (_ids.Remove(id)) OnChanged();
    }

    /// <summary>Maddeyi görünür liste içinde <paramref name="delta"/> kadar kaydırır;
    /// sınırın dışına çıkacaksa bir şey yapmaz.</summary>
    public void Move(string id, int delta)
    {
        var visible = Visible();
        var from = visible.IndexOf(id);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= visible.Count) return;

        // Positions are swapped in the full list, so hidden ids between the two stay where they
        // are. For example, with [A, x, B] and x hidden, Move(A, 1) gives [B, x, A].
        var a = _ids.IndexOf(id);
        var b = _ids.IndexOf(visible[to]);
        (_ids[a], _ids[b]) = (_ids[b], _ids[a]);
        OnChanged();
    }

    public void Reset()
    {
        // The list is cleared and refilled rather than replaced, so the caller's instance sees the
        // defaults.
        _ids.Clear();
        _ids.AddRange(PanelSettings.DefaultPins);
        OnChanged();
    }

    private void OnChanged()
    {
        // Slots are synced before Changed fires, so handlers see the current pin state.
        foreach (var slot in _slots.Values)
        {
            slot.SetPinned(_ids.Contains(slot.Id));
        }

        Changed?.Invoke();
    }
}
