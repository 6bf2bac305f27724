/*
 * Links the view model to CSV reading, CRM lookups, settings storage and logging for the main
 * window. The constructor makes the view model the DataContext, gives the Import object this
 * window's CSV reader and logger as delegates, and loads saved settings if the settings file
 * exists. The preview handlers stream the CSV through ReadCsvFileAsync, which captures the path
 * and CSV options on the UI thread first. Module and field lists come from a new CrmRepository
 * built from the login fields on each call. Closing is cancelled once so the settings can be
 * saved, and then the window closes again.
 */
using System.Globalization;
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
    /// <summary>
    /// Holds all window state; every handler reads its inputs from here instead of from controls.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Import reads the CSV and logs only through the two delegates it is given in the constructor.
    /// </summary>
    private readonly Import import;

    public MainWindow()
    {
        // The view model exists before InitializeComponent, so bindings created from the markup
        // find their DataContext.
        _viewModel = new MainWindowViewModel();
        DataContext = _viewModel;
        InitializeComponent();
        Closing += MainWindow_Closing;
        import = new Import(_viewModel, ReadCsvFileAsync, LogAndScrollLogListToEnd);
        // The file read at start is the same one that MainWindow_Closing writes.
        var settingsFilePath = GetCurrentSettingsFilePath();
        if (File.Exists(settingsFilePath))
            _ = LoadSettingsAsync(settingsFilePath, includeGlobal: true);
    }

    /// <summary>A column takes part in the import only when it is mapped to a CRM field.</summary>
    public static bool IsValidColumnName(string? name) => !string.IsNullOrEmpty(name);

    public static string GetCurrentSettingsFilePath() => Path.Combine(Helpers.AppDataFolder, "settings.json");

    /// <summary>Writes to Serilog and to the log list, then scrolls the list to its end.</summary>
    public async Task LogAndScrollLogListToEnd(LogEventLevel level, string message)
    {
        // The fixed "{Message}" template keeps braces inside the message from being parsed as
        // Serilog properties.
        Serilog.Log.Write(level, "{Message}", message);
        // Marshals the list change to the UI thread, so callers off that thread can log too.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _viewModel.LogMessages.Add($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
            // Posted at Background priority so the scroll runs after the new item has been laid
            // out.
            Dispatcher.UIThread.Post(LogFieldScroller.ScrollToEnd, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Only the first character of the quote, escape and comment symbols is used, and the word
    /// "Tab" becomes a tab character; DetectColumnCountChanges makes CsvHelper throw when a
    /// record's field count differs from the one before.
    /// </summary>
    private CsvConfiguration GetCsvConfiguration() => new(CultureInfo.InvariantCulture)
    {
        HasHeaderRecord = _viewModel.CsvHasHeader,
        Quote = _viewModel.SelectedCsvQuoteSymbol[0],
        Delimiter = _viewModel.SelectedCsvDelimiterSymbol == "Tab" ? "\t" : _viewModel.SelectedCsvDelimiterSymbol,
        Escape = _viewModel.SelectedCsvEscapeSymbol[0],
        AllowComments = _viewModel.CsvCommentsEnabled,
        Comment = _viewModel.SelectedCsvCommentSymbol[0],
        DetectColumnCountChanges = _viewModel.PreventReadingOnMissingField
    };

    /// <summary>
    /// A new repository per call, so edited URL or login fields take effect on the next request.
    /// </summary>
    private CrmRepository NewCrmRepository() => new(_viewModel.CrmUrl, _viewModel.CrmUsername, _viewModel.CrmPassword);

    /// <summary>Logs in with the login fields and loads the CRM's module names.</summary>
    private async void ComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        try
        {
            var modules = await NewCrmRepository().GetModulesAsync();
            // Only changed names are removed or added, so the selected module stays selected.
            foreach (var gone in _viewModel.CrmModules.Except(modules).ToList())
                _viewModel.CrmModules.Remove(gone);
            // Except has set semantics, so a module name that appears twice in the result is added
            // once.
            foreach (var added in modules.Except(_viewModel.CrmModules).ToList())
                _viewModel.CrmModules.Add(added);
            // A module restored from the settings shows in the combo box once it is among the items.
            var selectedModule = _viewModel.SelectedModule;
            // Setting null first makes the next assignment a real change, even when the value is
            // the same.
            _viewModel.SelectedModule = null;
            _viewModel.SelectedModule = selectedModule;
            // The URL enters the history only after a successful load.
            if (!_viewModel.CrmUrlHistory.Contains(_viewModel.CrmUrl))
                _viewModel.CrmUrlHistory.Add(_viewModel.CrmUrl);
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Loaded {modules.Count} modules from {_viewModel.CrmUrl}");
        }
        catch (Exception ex)
        {
            // A 401 response gets a plain-language reason; any other failure shows its own
            // message.
            var reason = ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized }
                ? "the CRM refused the login (wrong username or password)"
                : ex.Message;
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Loading the CRM modules failed: {reason}");
        }
    }

    /// <summary>One preview column per CSV header, preselected with the CRM field of the same name.</summary>
    private async void UpdateCsvPreviewColumns(object? sender, RoutedEventArgs e)
    {
        try
        {
            List<string> headers = [];
            // The header-only read yields exactly one item, so headers ends up holding its column
            // names.
            await foreach (var header in ReadCsvFileAsync(getOnlyHeader: true))
                headers = header.ColumnNames;
            var fieldNames = (await NewCrmRepository().GetFieldsAsync(Helpers.EnsureNotNull(_viewModel.SelectedModule, "module")))
                .Select(f => f.Name).ToList();
            _viewModel.PreviewGridColumns.Clear();
            foreach (var header in headers)
            {
                // The leading empty entry lets a column be left unmapped; a header with no
                // case-insensitive field match also gets "", which IsValidColumnName excludes from
                // the import.
                _viewModel.PreviewGridColumns.Add(new ColumnNameSelectable
                {
                    PossibleFieldNames = new(fieldNames.Prepend("")),
                    Name = fieldNames.FirstOrDefault(f => f.Equals(header, StringComparison.OrdinalIgnoreCase)) ?? ""
                });
            }
            await DrawPreviewTableColumns();
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Preview table header: {string.Join(", ", headers)}");
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Reloading the preview table header failed: {ex.Message}");
        }
    }

    /// <summary>Data rows PreviewRowStart to PreviewRowEnd (1-based) into the preview table.</summary>
    private async void UpdateCsvPreviewRows(object? sender, RoutedEventArgs e)
    {
        int start = _viewModel.PreviewRowStart, end = _viewModel.PreviewRowEnd;
        if (start < 1 || start > end)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Warning, $"Preview rows {start}-{end}: the first row must be at least 1 and not after the last.");
            return;
        }
        try
        {
            List<CsvRowCreationData> rows = [];
            // skip counts records read, the header included.
            await foreach (var row in ReadCsvFileAsync(skip: start - 1 + (_viewModel.CsvHasHeader ? 1 : 0)))
            {
                // Row numbers rise by one per record, so the rest of the file is left unread once
                // end is passed.
                if (row.RowNumber > end)
                    break;
                rows.Add(new(row.RowNumber, row.RowValues));
            }
            await CreatePreviewTableRows(rows);
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Previewing {rows.Count} row(s) from row {start}");
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Reading the CSV preview rows failed: {ex.Message}");
        }
    }

    private async void TestUpdateMatchFilterButton_Click(object? sender, RoutedEventArgs e) => await import.TestUpdateMatchFilter();

    /// <summary>Reads a settings file into the window; with includeGlobal, the app's own settings too.</summary>
    private async Task LoadSettingsAsync(string path, bool includeGlobal)
    {
        try
        {
            GenerateSettings.Apply(_viewModel, File.ReadAllText(path), includeGlobal);
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Settings loaded from {path}");
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Loading settings from {path} failed: {ex.Message}");
        }
    }

    private async Task SaveCurrentSettings(string path)
    {
        // The app data folder may not exist yet on the first save.
        Directory.CreateDirectory(Helpers.EnsureNotNull(Path.GetDirectoryName(path), nameof(path)));
        await File.WriteAllTextAsync(path, GenerateSettings.ToJson(_viewModel, includeGlobal: true));
    }

    /// <summary>
    /// Three modes: header-only yields one item with the names and no values; total-count yields a
    /// single item at the end whose RowNumber is the data row count; otherwise each data row after
    /// skip is yielded.
    /// </summary>
    private async IAsyncEnumerable<CsvRowData> ReadCsvFileAsync(bool getOnlyHeader = false, bool getOnlyTotalCount = false, int skip = 0)
    {
        string? path = null;
        CsvConfiguration? config = null;
        // Path and options are captured on the UI thread, so the enumeration itself need not run
        // there.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            path = _viewModel.CsvFileFullPath;
            config = GetCsvConfiguration();
        });
        using var fs = File.OpenRead(Helpers.EnsureNotNull(path, nameof(path)));
        using StreamReader reader = new(fs);
        using CsvReader csv = new(reader, Helpers.EnsureNotNull(config, nameof(config)));
        // CsvHelper needs a record read before ReadHeader; without a header, that first record is
        // the first data row.
        await csv.ReadAsync();
        List<string> headers = new();
        if (config.HasHeaderRecord)
        {
            csv.ReadHeader();
            headers.AddRange(Helpers.EnsureNotNull(csv.HeaderRecord, nameof(csv.HeaderRecord)));
        }
        else
        {
            // Without a header, columns are named "field 1" to "field n" from the first record's
            // field count.
            headers.AddRange(Enumerable.Range(1, csv.Parser.Count).Select(x => $"field {x}"));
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
                // row counts every record, the header included; a record is passed over in count
                // mode, while row is at most skip, or when it is the header.
                if (getOnlyTotalCount || skip >= row || row == 1 && config.HasHeaderRecord)
                    continue;
                var records = new List<string>();
                // The field count is taken per record, so rows can have differing lengths.
                for (var i = 0; i < csv.Parser.Count; i++)
                {
                    records.Add(csv.GetField(i));
                }
                // RowNumber counts data rows: with a header, record 2 becomes row 1.
                yield return new(headers, records, row - (config.HasHeaderRecord ? 1 : 0));
            }
            while (await csv.ReadAsync());
            if (getOnlyTotalCount)
            {
                // Example: 11 records with a header give a count of 10.
                yield return new(new(), new(), row - (config.HasHeaderRecord ? 1 : 0));
            }
        }
    }


    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // The close is cancelled because the handler returns at the first await, before the
            // async save is done.
            e.Cancel = true;
            await SaveCurrentSettings(GetCurrentSettingsFilePath());
        }
        catch (Exception ex)
        {
            // The full exception text, stack included, goes to the log.
            await LogAndScrollLogListToEnd(LogEventLevel.Error, ex.ToString());
        }
        finally
        {
            // Closes even when the save failed, whose error is in the log. Unsubscribe before Close
            // so the second close does not re-enter this handler and save again.
            Closing -= MainWindow_Closing;
            Close();
        }
    }
}
