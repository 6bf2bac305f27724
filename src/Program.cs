/*
 * Lets Velopack handle its install and update hooks before the UI starts, writes Serilog output to
 * a daily rolling file in the app's log folder, then runs the Avalonia desktop app and flushes the
 * log when it exits.
 */
using Avalonia;
using CrmCsvImporterAvalonia.Utils;
using Serilog;
using Velopack;

namespace CrmCsvImporterAvalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(Helpers.LogFolder, "log-.txt"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
