using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CrmCsvImporter.Tests;
using CrmCsvImporterAvalonia;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary.Repositories;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// One dispatcher and one settings folder serve every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmCsvImporter.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The app's settings and logs go to a folder of the test run's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("crm-csv-importer-tests").FullName);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>The CRM stand-in (stubs/CrmStub) as a process on a free loopback port.</summary>
public sealed class CrmStubServer : IDisposable
{
    public const string User = "admin";
    public const string Password = "secret";
    private readonly Process _process;

    private CrmStubServer(Process process, string url)
    {
        _process = process;
        Url = url;
    }

    public string Url { get; }

    public CrmRepository Repository => new(Url, User, Password);

    public static async Task<CrmStubServer> StartAsync()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches the folder that contains stubs.
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            root = root.Parent!;
        var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "CrmStub", "bin"), "CrmStub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var server = new CrmStubServer(Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", url, "--user", User, "--password", Password])
        {
            RedirectStandardOutput = true
        })!, url);
        // Tries up to 200 times, 100 ms apart, which gives about 20 seconds plus request time.
        // Only HttpRequestException, meaning the server is not answering yet, is retried.
        for (var i = 0; i < 200; i++)
        {
            try
            {
                await server.Repository.GetModulesAsync();
                return server;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        server.Dispose();
        throw new TimeoutException("The CRM stand-in did not start.");
    }

    public void Dispose()
    {
        // Kill(true) ends the dotnet process together with any child processes.
        _process.Kill(true);
        _process.Dispose();
    }
}

public static class Ui
{
    /// <summary>A shown main window, logged in to the stand-in when one is given.</summary>
    public static MainWindow OpenWindow(CrmStubServer? crm = null)
    {
        var window = new MainWindow();
        window.Show();
        if (crm is not null)
        {
            var vm = window.ViewModel();
            vm.CrmUrl = crm.Url;
            vm.CrmUsername = CrmStubServer.User;
            vm.CrmPassword = CrmStubServer.Password;
        }
        return window;
    }

    public static MainWindowViewModel ViewModel(this Window window) => (MainWindowViewModel)window.DataContext!;

    public static Button Button(this Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is string s && s.StartsWith(label));

    public static void Click(this Window window, string label) =>
        window.Button(label).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static bool Logged(this Window window, string text) => window.ViewModel().LogMessages.Any(m => m.Contains(text));

    /// <summary>Lets the dispatcher run until the condition holds, or fails after ten seconds.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        // Checks up to 200 times, 50 ms apart, for about ten seconds. Awaiting the delay lets the
        // dispatcher run queued UI work between checks, and the final check after the loop reports
        // the timeout.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition(), $"Timed out waiting for: {what}");
    }

    public static string CsvFile(string content)
    {
        // Each call creates its own temporary folder, so files from different tests never
        // overwrite each other.
        var path = Path.Combine(Directory.CreateTempSubdirectory("crm-csv").FullName, "data.csv");
        File.WriteAllText(path, content);
        return path;
    }
}
