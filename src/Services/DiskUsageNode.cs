namespace SistemIzleyici.Services;

/// <summary>Ölçümün bıraktığı ağacın bir düğümü</summary>
public sealed class DiskUsageNode(string name, DiskUsageNode? parent)
{
    public string Name { get; } = name;
    public DiskUsageNode? Parent { get; } = parent;
    /// <summary>
    /// Empty for a folder with no subfolders.
    /// </summary>
    public DiskUsageNode[] Children { get; internal set; } = [];
    /// <summary>Toplam boyut</summary>
    public long Size { get; internal set; }
    /// <summary>Toplam dosya sayısı</summary>
    public long FileCount { get; internal set; }
    /// <summary>Bu klasörde doğrudan duran dosyaların boyutu — çocukların toplamı değil</summary>
    public long OwnFilesSize { get; internal set; }
    /// <summary>Bu klasörde doğrudan duran dosya sayısı</summary>
    public int OwnFileCount { get; internal set; }

    /// <summary>
    /// This walks up to the root on every call, so the root's Name must hold the full root path,
    /// for example C:\ joined with Windows gives C:\Windows.
    /// </summary>
    public string FullPath => Parent is null ? Name : System.IO.Path.Join(Parent.FullPath, Name);
}
