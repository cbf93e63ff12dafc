using System.Linq;
using System.Windows;
using ColorTuner.Core;
using ColorTuner.Licensing;

namespace ColorTuner;

// The windowed start. Kept out of Program, which must name no WPF type.
internal static class App
{
    public static void Run(string[] args)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var settings = SettingsStore.Load();
        var license = new LicenseClient();
        license.LoadCached();
        var tuner = new Tuner(settings, new ColorEngine(), license);
        tuner.StartEngine();

        var window = new MainWindow(tuner);
        // Started by Windows with "start in the tray" on, only the tray shows; until the first
        // run is done the window always shows.
        if (!(args.Contains("--autostart") && settings.StartMinimized && settings.FirstRunDone)) window.Show();
        if (!settings.FirstRunDone)
        {
            settings.FirstRunDone = true;
            SettingsStore.Save(settings);
        }
        app.Run();
    }
}
