using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>Ağ sekmesindeki hız testi: başlatma, iptal, canlı gösterge ve sonuç.</summary>
public sealed class SpeedTestViewModel : INotifyPropertyChanged
{
    private CancellationTokenSource? _cts;

    public SpeedTestViewModel()
    {
        Start = new RelayCommand(_ => Run(), _ => !IsRunning);
        Cancel = new RelayCommand(_ => _cts?.Cancel(), _ => IsRunning);
    }

    public ICommand Start { get; }
    public ICommand Cancel { get; }
    public bool IsRunning { get; private set; }
    public double Progress { get; private set; }
    public string LiveText { get; private set; } = "";
    /// <summary>Göstergenin değeri, ağ grafiğinin biriminde.</summary>
    public double GaugeValue { get; private set; }
    public string Phase { get; private set; } = "";
    public string Unit => NetworkMonitor.RateUnit;
    public bool HasResult { get; private set; }
    public string Ping { get; private set; } = "—";
    public string Jitter { get; private set; } = "—";
    public string Download { get; private set; } = "—";
    public string Upload { get; private set; } = "—";
    public string Server { get; private set; } = "—";
    public string Message { get; private set; } = "";

    private async void Run()
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        IsRunning = true;
        HasResult = false;
        Message = "";
        Progress = 0;
        Changed();
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Progress<T> burada, arayüz iş parçacığında kurulur; test iş parçacığı havuzunda koşsa da
            // raporları arayüz iş parçacığına geri getirir.
            var progress = new Progress<double>(p => { Progress = p; Changed(); });
            var live = new Progress<string>(t => { LiveText = t; Changed(); });
            var sample = new Progress<SpeedSample>(s =>
            {
                Phase = s.Phase;
                // Gecikme fazındaki değer milisaniyedir; hız göstergesi sıfırda bekler.
                GaugeValue = s.Phase == "Gecikme" ? 0 : NetworkMonitor.ToChartUnit(s.Value);
                Changed();
            });
            var token = _cts.Token;
            var r = await Task.Run(() => SpeedTest.RunAsync(progress, live, sample, token));
            Ping = $"{r.PingMs:0} ms";
            Jitter = $"{r.JitterMs:0.0} ms";
            Download = NetworkMonitor.FormatRate(r.DownBytesPerSec);
            Upload = NetworkMonitor.FormatRate(r.UpBytesPerSec);
            Server = r.Server ?? "—";
            HasResult = true;
            LiveText = "Test tamamlandı.";
        }
        catch (OperationCanceledException)
        {
            Message = "Hız testi iptal edildi.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            Message = "Hız testi başarısız: " + ex.Message;
        }
        finally
        {
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
            GaugeValue = 0;
            Changed();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Birim değişince de çağrılır: göstergenin birimi NetworkMonitor'dan okunur.</summary>
    public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public event PropertyChangedEventHandler? PropertyChanged;
}
