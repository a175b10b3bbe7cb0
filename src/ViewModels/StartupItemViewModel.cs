/*
 * Wraps one StartupEntry as a bindable row. Most properties read straight through to the entry.
 * Setting IsEnabled writes through StartupApps.SetEnabled, reports the outcome in the owning tab's
 * Message and then asks that tab to refresh its summary. OpenLocationCommand opens Explorer at the
 * closest path that still exists. The records after the class only carry prepared values for
 * drive, breadcrumb, folder and file rows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using SistemIzleyici.Services;


namespace SistemIzleyici.ViewModels;

public sealed class StartupItemViewModel : INotifyPropertyChanged
{
    private readonly StartupEntry _entry;
    private readonly StartupTabViewModel _owner;

    public StartupItemViewModel(StartupEntry entry, StartupTabViewModel owner)
    {
        _entry = entry;
        _owner = owner;
        // The can-execute check calls LocationTarget each time it runs, so it touches the file
        // system on every evaluation.
        OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => LocationTarget is not null);
    }

    public string Name => _entry.DisplayName;
    public string Publisher => _entry.Publisher ?? "Yayıncı bilinmiyor";
    public string Command => _entry.Command;
    public string SourceText => _entry.SourceText;
    public string EntryName => _entry.EntryName;
    public ImageSource? Icon => _entry.Icon;
    public bool HasIcon => Icon is not null;
    public bool FileMissing => _entry.FileMissing;
    public bool CanToggle => _entry.CanModify;
    public string? ToggleHint => _entry.CanModify
        ? null
        : "Makine geneli giriş: değiştirmek için uygulamayı yönetici olarak çalıştırın.";
    public bool ShowToggleHint => !_entry.CanModify;
    public string StateText => IsEnabled ? "Etkin" : "Devre dışı";
    public ICommand OpenLocationCommand { get; }

    public bool IsEnabled
    {
        get => _entry.Enabled;
        set
        {
            // Assigning the current value returns here, which leaves the message unchanged and
            // raises no notifications.
            if (value == _entry.Enabled)
            {
                return;
            }

            try
            {
                StartupApps.SetEnabled(_entry, value);
                _owner.Message = null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                _owner.Message = $"\"{Name}\" değiştirilemedi: yönetici izni gerekiyor.";
            }
            catch (Exception ex)
            {
                _owner.Message = $"\"{Name}\" değiştirilemedi: {ex.Message}";
            }

            // These notifications are raised whether or not SetEnabled threw. A bound control
            // therefore rereads _entry.Enabled and shows whatever state the entry holds after the
            // attempt.
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(StateText));
            _owner.UpdateSummary();
        }
    }

    /// <summary>En yakın mevcut konum: yürütülebilir dosyanın kendisi, yoksa geçerli bir üst klasör.</summary>
    private string? LocationTarget
    {
        get
        {
            var path = _entry.TargetPath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (File.Exists(path) || Directory.Exists(path))
            {
                return path;
            }

            try
            {
                var folder = Path.GetDirectoryName(path);
                // Walks upward until a folder exists or GetDirectoryName runs out of parents.
                // Example: if C:\A exists but C:\A\B\app.exe and C:\A\B do not, the loop stops at
                // C:\A.
                while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    folder = Path.GetDirectoryName(folder);
                }

                return string.IsNullOrEmpty(folder) ? null : folder;
            }
            catch
            {
                return null;
            }
        }
    }

    private void OpenLocation()
    {
        var target = LocationTarget;
        if (target is null)
        {
            return;
        }

        try
        {
            // An existing file is passed with /select, so Explorer opens its folder with the file
            // highlighted. A folder is opened directly.
            var args = File.Exists(target) ? $"/select,\"{target}\"" : $"\"{target}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The error goes to the owning tab's Message instead of propagating out of the
            // command.
            _owner.Message = $"Konum açılamadı: {ex.Message}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed record StorageDriveItem(
    string Root,
    string Label,
    string SizeText,
    string UsedText,
    double UsedPercent,
    long UsedBytes);

public sealed record StoragePathSegment(string Name, DiskUsageNode Node, bool ShowSeparator);

public sealed record StorageFolderRow(
    DiskUsageNode Node,
    string Name,
    string SizeText,
    double Percent,
    string PercentText,
    string Detail,
    string FullPath,
    bool CanEnter);

public sealed record StorageFileRow(string Name, string Folder, string SizeText, string FullPath);
