/*
 * Starts the WPF app. OnStartup first hooks crash logging for exceptions raised on the UI
 * dispatcher, anywhere in the app domain, and in faulted tasks nobody observed. Only then does it
 * build the root view model and hand it to the main window. On exit, that same view model is shut
 * down before the base exit runs. LogCrash appends each exception with a timestamp to crash.log.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using SistemIzleyici.ViewModels;
using SistemIzleyici.Views;

namespace SistemIzleyici;

/// <summary>Programın girişi: kök görünüm modelini ve ana pencereyi kurar, çökmeleri günlüğe yazar.</summary>
public partial class App : Application
{
    private MainViewModel? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The handlers only log. None sets Handled or calls SetObserved, so the runtime's own
        // handling of each exception goes on unchanged.
        DispatcherUnhandledException += (_, args) => LogCrash(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception ex) LogCrash(ex); };
        TaskScheduler.UnobservedTaskException += (_, args) => LogCrash(args.Exception);

        _main = new MainViewModel();
        MainWindow = new MainWindow(_main);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.Shutdown();
        base.OnExit(e);
    }

    /// <summary>Hatayı kullanıcının yerel uygulama verisindeki günlüğe ekler; yazılamazsa sessiz kalır.</summary>
    public static void LogCrash(Exception ex)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemIzleyici");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
