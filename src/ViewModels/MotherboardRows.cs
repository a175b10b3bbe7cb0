using System.Text.Json;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Etiket–değer çifti.</summary>
public sealed record LabelValue(string Label, string Value);

/// <summary>Disk yuvaları tablosunun tek satırı.</summary>
public sealed record SlotRow(string Name, string Type, string Device, bool HasDevice);

/// <summary>Sürücü tablosu için satır modeli.</summary>
public sealed record DriverRow(string Category, string Device, string Version,
                               string Date, string Age, bool IsOld, string Url,
                               System.Windows.Input.ICommand Open);
