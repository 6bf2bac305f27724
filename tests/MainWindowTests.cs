using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Serilog.Events;

namespace CrmCsvImporter.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task WindowOpensAndLogListShowsLoggedMessage()
    {
        var window = Ui.OpenWindow();
        await window.LogAndScrollLogListToEnd(LogEventLevel.Warning, "hello from the test");

        Assert.Equal("CRM CSV importer tool", window.Title);
        var logList = window.FindControl<ListBox>("LogList")!;
        // Only the last entry is checked, since the window may log other lines at start. Entries
        // show the level in brackets.
        Assert.Contains("[Warning] hello from the test", logList.Items.Cast<string>().Last());
    }
}
