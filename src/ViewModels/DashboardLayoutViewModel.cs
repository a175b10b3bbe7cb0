using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>
/// Ana Ekran'dakı karo listesini yönetir: hangileri görünür ve hangi sırada.
/// <para>
/// Tek doğruluk kaynağı <see cref="PanelSettings.DashboardTiles"/> dizisidir;
/// bu ViewModel onu hem okur hem — değişiklik olunca — geri yazar.
/// </para>
/// <para>
/// Karonun kendi ViewModel'i <see cref="_tileCache"/> üzerinden hatırlanır: bir karo
/// gizlenip yeniden gösterilince yeniden üretilmez, aynı nesne geri gelir.
/// </para>
/// </summary>
public sealed class DashboardLayoutViewModel : INotifyPropertyChanged
{
    private static readonly Dictionary<string, (string Name, DashboardTileSize Size)> Known = new()
    {
        ["CpuLoad"] = ("İşlemci kullanımı", DashboardTileSize.Large),
        ["GpuLoad"] = ("Ekran kartı kullanımı", DashboardTileSize.Large),
        ["Ram"] = ("Bellek kullanımı", DashboardTileSize.Large),
        ["Temperature"] = ("Sıcaklıklar", DashboardTileSize.Large),
        ["Fps"] = ("Kare hızı (FPS)", DashboardTileSize.Small),
        ["Network"] = ("Ağ", DashboardTileSize.Small),
    };

    private readonly MainViewModel _root;
    private readonly PanelSettings _settings;
    private readonly Action _save;
    private readonly List<string> _order;                 // görünür + gizli, tam sıra
    private readonly HashSet<string> _visible;
    private readonly Dictionary<string, DashboardTile> _tileCache = [];
    private bool _isEditing;

    public ObservableCollection<DashboardTile> Tiles { get; } = [];

    /// <summary>Görünür büyük karolar, sırasıyla.</summary>
    public IReadOnlyList<DashboardTile> LargeTiles { get; private set; } = [];

    /// <summary>Görünür küçük karolar, sırasıyla.</summary>
    public IReadOnlyList<DashboardTile> SmallTiles { get; private set; } = [];

    public DashboardLayoutViewModel(MainViewModel root, PanelSettings settings, Action save)
    {
        _root = root;
        _settings = settings;
        _save = save;

        // Kayıtlı düzen + henüz görülmemiş (sonradan eklenen) karolar sona.
        List<string> saved = settings.DashboardTiles ?? [.. PanelSettings.AllDashboardTiles];
        // Saved ids become the visible set. Tiles missing from the saved list start hidden and go
        // after the saved ones, in AllDashboardTiles order.
        _visible = new HashSet<string>(saved);
        _order = [.. saved, .. PanelSettings.AllDashboardTiles.Where(id => !_visible.Contains(id))];

        // Every id in the saved list must be a key of Known; any other id throws here.
        Options = [.. _order.Select(id => new DashboardTileOption(id, Known[id].Name, this))];

        MoveUp = new RelayCommand(id => Move((string)id!, -1));
        MoveDown = new RelayCommand(id => Move((string)id!, 1));
        Reset = new RelayCommand(_ => ResetLayout());
        ToggleEditing = new RelayCommand(_ => IsEditing = !IsEditing);
        ResetSizes = new RelayCommand(_ => ResetAllSizes());

        Rebuild(save: false);
    }

    public IReadOnlyList<DashboardTileOption> Options { get; private set; }

    public bool IsEmpty => Tiles.Count == 0;

    public ICommand MoveUp { get; }
    public ICommand MoveDown { get; }
    public ICommand Reset { get; }

    /// <summary>Düzenleme kipi.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (_isEditing == value) return;
            _isEditing = value;
            OnPropertyChanged();
        }
    }

    public ICommand ToggleEditing { get; }
    /// <summary>Karoların boyutlarını varsayılana döndürür; sıra ve görünürlük değişmez.</summary>
    public ICommand ResetSizes { get; }

    /// <summary>Kayıtlı boyutu olmayan bir karonun varsayılan boyutu.</summary>
    private static DashboardTileLayout DefaultSize(string id) => id switch
    {
        "Fps"     => new DashboardTileLayout { Span = 1, Height = 130 },
        "Network" => new DashboardTileLayout { Span = 3, Height = 130 },
        _         => new DashboardTileLayout { Span = 1, Height = 250 },
    };

    private DashboardTileLayout SizeOf(string id)
        => _settings.DashboardSizes?.TryGetValue(id, out var s) == true ? s : DefaultSize(id);

    /// <summary>Bir karo ızgara içinde yeniden boyutlandırıldı; ayarlara kaydedilsin.</summary>
    internal void SaveSize(DashboardTile tile)
    {
        (_settings.DashboardSizes ??= [])[tile.Id] = new DashboardTileLayout { Span = tile.Span, Height = tile.Height };
        _save();
    }

    private void ResetAllSizes()
    {
        // Null means every tile uses DefaultSize. Tiles not yet cached pick up the default when
        // they are created.
        _settings.DashboardSizes = null;
        foreach (var tile in _tileCache.Values)
        {
            var d = DefaultSize(tile.Id);
            (tile.Span, tile.Height) = (d.Span, d.Height);
        }
        _save();
    }
    internal bool IsVisible(string id) => _visible.Contains(id);

    /// <summary>Tek karonun görünürlüğünü değiştirir.</summary>
    internal void SetVisible(string id, bool visible)
    {
        // Add and Remove return false when nothing changed, so a repeated toggle skips the rebuild
        // and the save.
        if (visible ? !_visible.Add(id) : !_visible.Remove(id)) return;
        Rebuild(save: true);
    }

    /// <summary>Bir karoyu başka karonun üzerine sürükleyip bıraktı — bulunduğu
    /// yere yerleşsin, aralarındakiler sıra kayarak yerlerini alsın.</summary>
    public void MoveTile(string id, string targetId)
    {
        if (id == targetId) return;
        int from = _order.IndexOf(id), to = _order.IndexOf(targetId);
        if (from < 0 || to < 0) return;
        // The tile is removed first and then inserted at the target's old index. It lands after
        // the target when moving down and before it when moving up. With [A,B,C,D], A onto C gives
        // [B,C,A,D], and D onto B gives [A,D,B,C].
        _order.RemoveAt(from);
        _order.Insert(to, id);
        // Reorders the existing option objects to match _order rather than creating new ones.
        Options = [.. _order.Select(o => Options.First(x => x.Id == o))];
        Rebuild(save: true);
    }

    private void Move(string id, int delta)
    {
        // Neighbours are taken from the full order including hidden tiles, so a swap with a hidden
        // tile changes nothing on screen.
        int i = _order.IndexOf(id), j = i + delta;
        if (i < 0 || j < 0 || j >= _order.Count) return;
        (_order[i], _order[j]) = (_order[j], _order[i]);
        Options = [.. _order.Select(o => Options.First(x => x.Id == o))];
        Rebuild(save: true);
    }

    private void ResetLayout()
    {
        _order.Clear();
        _order.AddRange(PanelSettings.AllDashboardTiles);
        _visible.Clear();
        _visible.UnionWith(PanelSettings.AllDashboardTiles);
        Options = [.. _order.Select(o => Options.First(x => x.Id == o))];
        Rebuild(save: true);
    }

    private void Rebuild(bool save)
    {
        // The first option cannot move up and the last cannot move down.
        for (int i = 0; i < Options.Count; i++) Options[i].Update(i > 0, i < Options.Count - 1);

        // Yeni karo oluşturulurken kayıtlı (ya da varsayılan) boyutu uygulanır.
        var desired = _order.Where(_visible.Contains)
            .Select(id =>
            {
                // Cached tiles keep their current size; settings are read only on first creation.
                if (_tileCache.TryGetValue(id, out var cached)) return cached;
                var size = SizeOf(id);
                return _tileCache[id] = new DashboardTile(id, Known[id].Size, _root, this) { Span = size.Span, Height = size.Height };
            })
            .ToList();

        // Görünüm koleksiyonu yalnız birleştirmeli — silip yeniden eklemek her karoyu
        // baştan yaratır ve her biri için grafiği de yeniden çizdirirdi.
        SyncTiles(desired);
        LargeTiles = Tiles.Where(t => t.Size == DashboardTileSize.Large).ToList();
        SmallTiles = Tiles.Where(t => t.Size == DashboardTileSize.Small).ToList();
        // Only visible ids are stored, so hidden tiles lose their position and reappear at the end
        // after a reload.
        _settings.DashboardTiles = Tiles.Select(t => t.Id).ToList();
        if (save) _save();
        // An empty name tells WPF that every property changed, so LargeTiles, SmallTiles, Options
        // and IsEmpty all refresh.
        OnPropertyChanged(string.Empty); // tüm özellikler
    }

    private void SyncTiles(IReadOnlyList<DashboardTile> desired)
    {
        // Iterates backwards so each RemoveAt does not shift indices not yet checked.
        for (int i = Tiles.Count - 1; i >= 0; i--)
            if (!desired.Contains(Tiles[i])) Tiles.RemoveAt(i);
        // After the removals, Tiles holds only desired items. Each step fixes one more position at
        // the front, so Move or Insert never disturbs the items already placed.
        for (int target = 0; target < desired.Count; target++)
        {
            int current = Tiles.IndexOf(desired[target]);
            if (current < 0) Tiles.Insert(target, desired[target]);
            else if (current != target) Tiles.Move(current, target);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
