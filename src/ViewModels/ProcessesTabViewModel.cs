/*
 * Keeps a sortable, filterable list of processes in step with periodic samples while the tab is
 * visible, and manages details, priority and termination for the selected row. A DispatcherTimer
 * calls RefreshAsync. It reads samples off the UI thread, merges them into reused rows through
 * Apply, then reloads details for the current selection. Changing Selected clears Details and
 * starts a detail load, and that load drops its result if the selection has moved on. Kill and
 * priority actions act on the selected row's PID together with its start time, then start a
 * refresh or a detail reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>
/// The processes tab. Rows are reused across refreshes so the grid keeps its selection and
/// scroll position while live sorting and filtering still apply.
/// </summary>
public sealed class ProcessesTabViewModel : INotifyPropertyChanged
{
    private readonly ProcessMonitor _monitor = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Rows are keyed by PID plus start time, so a PID reused by a new process gets a new row
    /// instead of inheriting the old row's values.
    /// </summary>
    private readonly Dictionary<(int Pid, long StartTicks), ProcessRow> _byKey = [];
    /// <summary>
    /// Set for the length of a refresh. A tick or manual refresh that arrives meanwhile returns at
    /// once, so reads never overlap.
    /// </summary>
    private bool _reading;
    private string _search = "";
    private ProcessDetailView? _details;
    private ProcessRow? _selected;

    public ProcessesTabViewModel()
    {
        View = (ListCollectionView)CollectionViewSource.GetDefaultView(Rows);
        // Descending CPU is the starting order. Live sorting moves a row as soon as one of the
        // listed properties changes, instead of waiting for View.Refresh.
        View.SortDescriptions.Add(new SortDescription(nameof(ProcessRow.Cpu), ListSortDirection.Descending));
        View.IsLiveSorting = true;
        View.LiveSortingProperties.Add(nameof(ProcessRow.Cpu));
        View.LiveSortingProperties.Add(nameof(ProcessRow.Memory));
        View.LiveSortingProperties.Add(nameof(ProcessRow.Threads));
        // An empty or whitespace search shows every row. Otherwise a row passes if its name
        // contains the trimmed text, ignoring case, or its PID starts with it, so "12" matches PID
        // 1234 as well as any name containing 12.
        View.Filter = o => _search.Trim() is var q && (q.Length == 0
            || ((ProcessRow)o).Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || ((ProcessRow)o).Pid.ToString().StartsWith(q, StringComparison.Ordinal));

        // Ticks run on the UI thread, and the _reading flag in RefreshAsync keeps a slow read from
        // overlapping the next tick.
        _timer.Tick += async (_, _) => await RefreshAsync();

        KillSelected = new RelayCommand(_ => KillSelectedProcess(), _ => Selected is not null);
        OpenLocation = new RelayCommand(_ => OpenFileLocation(), _ => Details?.RawPath is not null);
        SetPriority = new RelayCommand(o => ChangePriority((PriorityOption)o!), o => o is PriorityOption && Selected is not null);

        PriorityOptions =
        [
            new PriorityOption("Düşük", ProcessPriorityClass.Idle),
            new PriorityOption("Normalin altı", ProcessPriorityClass.BelowNormal),
            new PriorityOption("Normal", ProcessPriorityClass.Normal),
            new PriorityOption("Normalin üstü", ProcessPriorityClass.AboveNormal),
            new PriorityOption("Yüksek", ProcessPriorityClass.High),
        ];
    }

    public ObservableCollection<ProcessRow> Rows { get; } = [];
    public ListCollectionView View { get; }

    public ProcessRow? Selected
    {
        get => _selected;
        set
        {
            // Re-selecting the same row is ignored, so its details are not thrown away and
            // reloaded.
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelection));
            // Details are cleared first so the panel never shows the previous process while the
            // new one loads. The load is started but not awaited.
            Details = null;
            _ = LoadDetailsAsync();
        }
    }

    public bool HasSelection => Selected is not null;

    public IReadOnlyList<PriorityOption> PriorityOptions { get; }

    public ICommand OpenLocation { get; }
    public ICommand SetPriority { get; }

    public ProcessDetailView? Details
    {
        get => _details;
        private set
        {
            _details = value;
            // Marks the priority option that matches the loaded process; with no details, no
            // option is current.
            foreach (var option in PriorityOptions)
                option.IsCurrent = value?.Priority == option.Value;
            OnPropertyChanged();
            // Makes WPF re-query CanExecute, since OpenLocation depends on Details.RawPath and
            // raises no event of its own.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task LoadDetailsAsync()
    {
        // The row is captured before the await so the result can be checked against the selection
        // afterwards.
        var row = Selected;
        if (row is null) { Details = null; return; }
        try
        {
            // The read runs on the thread pool and is given the same PID and start-time pair that
            // identifies rows.
            var info = await Task.Run(() => ProcessDetails.Read(row.Pid, row.StartTicks));
            if (!ReferenceEquals(Selected, row)) return; // the selection moved on
            // A process that has exited leaves the panel empty rather than showing stale data.
            if (info.Exited) { Details = null; return; }
            // The previous view is passed along only when its name and PID text match this row,
            // and null is passed otherwise, so nothing from another process is handed on.
            Details = new ProcessDetailView(row, info, Details is { Name: var n } && n == row.Name && Details.Pid == row.Pid.ToString() ? Details : null);
        }
        catch (Exception ex)
        {
            // Errors for a row that is no longer selected are dropped without a message.
            if (ReferenceEquals(Selected, row))
                ShowMessage(row.Name + " ayrıntısı okunamadı: " + ex.Message);
        }
    }

    private void OpenFileLocation()
    {
        var path = Details?.RawPath;
        if (path is null) return;
        try
        {
            // Checking first gives a clear message for a moved or deleted file instead of opening
            // Explorer on a missing path.
            if (!File.Exists(path))
            {
                ShowMessage("Dosya bulunamadı: " + path);
                return;
            }
            // Explorer's /select switch opens the folder with the file highlighted. The path is
            // quoted so that spaces in it survive.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage("Dosya konumu açılamadı: " + ex.Message);
        }
    }

    private void ChangePriority(PriorityOption option)
    {
        var row = Selected;
        if (row is null) return;
        // A null result means success; otherwise it holds the reason shown to the user.
        var error = ProcessDetails.SetPriority(row.Pid, row.StartTicks, option.Value);
        ShowMessage(error is null
            ? row.Name + " önceliği \"" + option.Label + "\" yapıldı."
            : row.Name + " önceliği değiştirilemedi: " + error);
        // Reloading details updates Details.Priority, which moves the IsCurrent mark to the new
        // option.
        _ = LoadDetailsAsync();
    }

    public string Search
    {
        get => _search;
        set
        {
            _search = value;
            View.Refresh();
            OnPropertyChanged();
        }
    }

    public ICommand KillSelected { get; }

    /// <summary>The list is only refreshed and read while the tab is in view.</summary>
    public void SetActive(bool active)
    {
        if (active)
        {
            // The timer's first tick comes two seconds later, so a refresh starts at once to fill
            // the list when the tab is shown.
            _timer.Start();
            _ = RefreshAsync();
        }
        else _timer.Stop();
    }

    private async Task RefreshAsync()
    {
        if (_reading) return; // a read is still running
        _reading = true;
        try
        {
            // Sampling runs on the thread pool. Apply and the detail load continue on the UI
            // thread because the await resumes in the dispatcher context.
            var samples = await Task.Run(_monitor.Read);
            Apply(samples);
            // Details are re-read on every refresh, so the selected process's panel keeps updating
            // too.
            await LoadDetailsAsync();
        }
        catch (Exception ex)
        {
            ShowMessage("İşlemler okunamadı: " + ex.Message);
        }
        finally
        {
            _reading = false;
        }
    }

    private void Apply(IReadOnlyList<ProcessSample> samples)
    {
        // Keys seen in this sample. Any key in _byKey that is not among them belongs to a process
        // that has exited.
        var alive = new HashSet<(int, long)>();
        foreach (var s in samples)
        {
            var key = (s.Pid, s.StartTicks);
            alive.Add(key);
            // Existing rows are updated in place so the grid keeps its selection and scroll
            // position; only new processes add rows.
            if (_byKey.TryGetValue(key, out var row))
                row.Update(s);
            else
            {
                row = new ProcessRow(s.Pid, s.StartTicks, s.Name);
                row.Update(s);
                _byKey[key] = row;
                Rows.Add(row);
            }
        }
        // The stale keys are copied with ToList first, because removing from a dictionary while
        // enumerating it throws.
        foreach (var key in _byKey.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            var row = _byKey[key];
            _byKey.Remove(key);
            Rows.Remove(row);
            // Clearing the selection also clears Details through the Selected setter.
            if (ReferenceEquals(row, Selected))
                Selected = null;
        }

        var cpu = samples.Sum(s => s.CpuPercent);
        var mem = samples.Sum(s => s.MemoryBytes);
        // Total CPU is capped at 100 for display, so samples summing to 130.4 show as %100 and
        // 42.6 shows as %43.
        Summary = $"{samples.Count} işlem · {samples.Sum(s => s.Threads)} iş parçacığı · CPU %{Math.Min(cpu, 100):0} · bellek {NetworkMonitor.FormatBytes(mem)}";
        OnPropertyChanged(nameof(Summary));
    }

    private void KillSelectedProcess()
    {
        var row = Selected;
        if (row is null) return;
        // A non-null reason blocks the kill and is shown as it is.
        var blocked = ProcessMonitor.KillBlockReason(row.Pid, row.Name);
        if (blocked is not null)
        {
            ShowMessage(blocked);
            return;
        }
        if (row.StartTicks == 0)
        {
            // Never kill by PID alone: the process could already be gone and the PID reused.
            ShowMessage($"{row.Name} sonlandırılamadı: işlemin kimliği doğrulanamadı.");
            return;
        }
        // The confirmation defaults to No, so pressing Enter does not end the process.
        if (System.Windows.MessageBox.Show(
                $"\"{row.Name}\" (PID {row.Pid}) sonlandırılsın mı?\n\nKaydedilmemiş veriler kaybolabilir.",
                "İşlemi sonlandır", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
            return;

        // Kill receives the start time as well as the PID, matching the identity check above.
        var error = ProcessMonitor.Kill(row.Pid, row.StartTicks);
        ShowMessage(error is null ? $"{row.Name} sonlandırıldı." : $"{row.Name} sonlandırılamadı: {error}");
        // If the process is gone, the next sample no longer contains it and Apply removes its row.
        _ = RefreshAsync();
    }

    private void ShowMessage(string message)
    {
        // Message holds a single status line, and each call replaces the previous text.
        Message = message;
        OnPropertyChanged(nameof(Message));
    }
    public string Message { get; private set; } = "";

    public string Summary { get; private set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
