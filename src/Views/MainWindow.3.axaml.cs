using System.Linq;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using CrmCsvImporterAvalonia.Models;
using CrmCsvImporterAvalonia.Utils;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using CrmCsvImporterLibrary.Models;
using CrmCsvImporterLibrary.Repositories;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog.Events;
using Velopack;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
    private async IAsyncEnumerable<CsvRowData> ReadCsvFileAsync(bool getOnlyHeader = false, bool getOnlyTotalCount = false, int skip = 0)
    {
        string? path = null;
        CsvConfiguration? config = null;
        // The path and configuration are read on the UI thread so that view-model state is read
        // there.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            path = _viewModel.CsvFileFullPath;
            config = GetCsvConfiguration();
        });
        using var fs = File.OpenRead(Helpers.EnsureNotNull(path, nameof(path)));
        using StreamReader reader = new(fs);
        using CsvReader csv = new(reader, Helpers.EnsureNotNull(config, nameof(config)));
        // The first record must be read before ReadHeader or Parser.Count can be used.
        await csv.ReadAsync();
        List<string> headers = new();
        if (config.HasHeaderRecord)
        {
            csv.ReadHeader();
            headers.AddRange(Helpers.EnsureNotNull(csv.HeaderRecord, nameof(csv.HeaderRecord)));
        }
        else
        {
            // Without a header, names come from the first record's field count, e.g. three fields
            // give "field 1" to "field 3".
            headers.AddRange(Enumerable.Range(1, csv.Parser.Count).Select(x => $"field {x}").ToList());
        }
        if (getOnlyHeader)
        {
            yield return new(headers, new List<string>(), 0);
        }
        else
        {
            var row = 0;
            do
            {
                row++;
                // Row counts every record read, the header included, so skip is compared with that
                // count.
                if (getOnlyTotalCount || skip >= row || row == 1 && config.HasHeaderRecord)
                    continue;
                var records = new List<string>();
                for (var i = 0; i < csv.Parser.Count; i++)
                {
                    records.Add(csv.GetField(i));
                }
                // With a header, the fourth record read is reported as row 3.
                yield return new(headers, records, row - (config.HasHeaderRecord ? 1 : 0));
            }
            while (await csv.ReadAsync());
            if (getOnlyTotalCount)
            {
                yield return new(new(), new(), row - (config.HasHeaderRecord ? 1 : 0));
            }
        }
    }


    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // Cancel before the first await, because the window closes on return from this
            // handler, before the async save ends.
            e.Cancel = true;
            await SaveCurrentSettings(GetCurrentSettingsFilePath());
            // Unsubscribe before Close so the second close does not re-enter this handler and save
            // again.
            Closing -= MainWindow_Closing;
            Close();
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, ex.ToString());
        }
    }
}
