/*
 * Loads startup entries on a background thread when the tab is shown or refreshed, fills Items
 * sorted by display name, and keeps a one-line summary of their state. IsLoading blocks a second
 * load while one is running, and the refresh command is disabled through CommandManager. A failed
 * load leaves the previous items in place and reports the error through Message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>
/// The startup tab. The entries are read lazily — only when the tab is actually shown.
/// </summary>
public sealed class StartupTabViewModel : INotifyPropertyChanged
{
    private bool _isLoading;
    private string? _message;
    private string _summary = "";

    public StartupTabViewModel()
    {
        RefreshCommand = new RelayCommand(
            _ => Reload(),
            _ => !IsLoading);
    }

    public ObservableCollection<StartupItemViewModel> Items { get; } = [];
    public ICommand RefreshCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            _isLoading = value;
            OnPropertyChanged();
            // Forces RefreshCommand's CanExecute to be checked again, since it depends on
            // IsLoading.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Summary
    {
        get => _summary;
        private set { _summary = value; OnPropertyChanged(); }
    }

    public string? Message
    {
        get => _message;
        // HasMessage is raised along with it because it is computed from the same field.
        internal set { _message = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(_message);

    public bool ShowElevationNote => !StartupApps.IsElevated;

    /// <summary>Called when the tab is shown; <see cref="RefreshCommand"/> reloads the same way.</summary>
    public void OnShown() => Reload();

    /// <summary>
    /// Declared async void so it can be started from a command. Exceptions inside the try are
    /// caught here, and IsLoading is reset in finally.
    /// </summary>
    private async void Reload()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var items = await Task.Run(StartupApps.Load);
            // The old list is cleared only after a successful read, so a failure keeps what was
            // shown.
            Items.Clear();
            foreach (var e in items.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                Items.Add(new StartupItemViewModel(e, this));
            UpdateSummary();
            // A successful load clears any earlier error message.
            Message = null;
        }
        catch (Exception ex)
        {
            Message = "Başlangıç girişleri okunamadı: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    internal void UpdateSummary()
    {
        var enabled = Items.Count(i => i.IsEnabled);
        var missing = Items.Count(i => i.FileMissing);
        // For 10 entries with 7 enabled and 1 missing file, the line reports 10 entries, 7
        // enabled, 3 disabled and 1 missing. The missing part is left out when no file is missing.
        Summary = Items.Count == 0
            ? "Başlangıç girişi bulunamadı."
            : $"{Items.Count} giriş · {enabled} etkin · {Items.Count - enabled} devre dışı"
              + (missing > 0 ? $" · {missing} dosyası bulunamadı" : "");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
