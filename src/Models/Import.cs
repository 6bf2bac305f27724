/*
 * Runs a CSV import into the selected CRM module on a background task, driven by start, pause,
 * continue and cancel calls from the UI thread. For each data row it builds field values by the
 * preview columns' rules (empty cells, regex, relation lookup, dummy records, truncation), plus an
 * update filter from the match columns. By the window's mode options it then creates a record,
 * updates matching ones or skips the row. Pause and cancel act only between rows: the loop checks
 * a pause task and a cancel flag after each row. Outcome counters are reset on start and logged
 * when the run ends.
 */
using Avalonia.Threading;
using CrmCsvImporterAvalonia.Utils;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary;
using CrmCsvImporterLibrary.Models;
using CrmCsvImporterLibrary.Repositories;
using CrmCsvImporterLibrary.Util;
using Serilog.Events;

namespace CrmCsvImporterAvalonia.Models;

/// <summary>
/// The CSV import. It reads every data row through the window's CSV reader, builds each row's
/// values by the preview columns' rules and creates or updates records off the UI thread. The
/// public methods are called on the UI thread.
/// </summary>
public class Import(
    MainWindowViewModel viewModel,
    Func<bool, bool, int, IAsyncEnumerable<CsvRowData>> readCsvFileAsync,
    Func<LogEventLevel, string, Task> log)
{
    /// <summary>
    /// Volatile because the UI thread sets it and the background loop reads it.
    /// </summary>
    private volatile bool _cancelRequested;
    // Set while paused; CONTINUE or CANCEL completes it.
    private TaskCompletionSource? _pause;
    /// <summary>
    /// Written by the import loop. _updated counts records, not rows, so a row that updates three
    /// records adds three.
    /// </summary>
    private int _created, _updated, _skipped, _failed;

    public void ImportStart()
    {
        _cancelRequested = false;
        _created = _updated = _skipped = _failed = 0;
        SetButtons(running: true, paused: false);
        // The snapshot is taken on the UI thread, so the background run keeps a fixed column list
        // even if the grid's columns change meanwhile.
        var columns = viewModel.PreviewGridColumns.ToList();
        // Not awaited: the run reports through the log callback and its own try/finally, which
        // also re-enables the start button.
        Task.Run(() => RunAsync(columns));
    }

    public void ImportPause()
    {
        // ??= keeps an existing pause, so a repeated call does not replace the task the loop may
        // already await. RunContinuationsAsynchronously stops the loop's continuation from running
        // inline on the UI thread when CONTINUE or CANCEL completes the task.
        _pause ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SetButtons(running: true, paused: true);
    }

    public void ImportContinue()
    {
        // Exchange takes and clears the pause in one step, so the resumed loop will not find it
        // again. With no pause pending, only the buttons change.
        Interlocked.Exchange(ref _pause, null)?.TrySetResult();
        SetButtons(running: true, paused: false);
    }

    public void ImportCancel()
    {
        _cancelRequested = true;
        // Completing a pending pause wakes the loop, which then sees the flag and stops. A running
        // loop stops after its current row. The buttons are reset by the run's finally block, not
        // here.
        Interlocked.Exchange(ref _pause, null)?.TrySetResult();
    }

    /// <summary>TEST UPDATE MATCH FILTER: the filter of the first preview row, creating nothing.</summary>
    public async Task TestUpdateMatchFilter()
    {
        try
        {
            var firstRow = viewModel.PreviewGridItemsSource.FirstOrDefault()
                ?? throw new InvalidOperationException("The preview table has no rows.");
            var (repository, module, fields) = await ConnectAsync();
            // Uses the first row as shown in the preview grid. createNothing keeps relation
            // columns from creating dummy records, though their lookups still query the CRM.
            var (_, filter) = await BuildValuesAsync(repository, viewModel.PreviewGridColumns.ToList(), firstRow.Cells.ToList(), fields, createNothing: true);
            var ids = await FindMatchesAsync(repository, module, filter);
            await log(LogEventLevel.Information,
                $"Update match filter of preview row {firstRow.RowNumber} matches {ids.Count} {module} record(s): {string.Join(", ", ids)}");
        }
        catch (Exception ex)
        {
            await log(LogEventLevel.Error, $"Testing the update match filter failed: {ex.Message}");
        }
    }

    private void SetButtons(bool running, bool paused)
    {
        viewModel.StartImportEnabled = !running;
        viewModel.PauseImportEnabled = running && !paused;
        viewModel.ContinueImportEnabled = running && paused;
        viewModel.CancelImportEnabled = running;
    }

    private async Task<(CrmRepository Repository, string Module, Dictionary<string, CrmField> Fields)> ConnectAsync()
    {
        // Throws ArgumentNullException when no module is selected. Each call builds a new
        // repository from the current login fields.
        var module = Helpers.EnsureNotNull(viewModel.SelectedModule, "module");
        var repository = new CrmRepository(viewModel.CrmUrl, viewModel.CrmUsername, viewModel.CrmPassword);
        // Fields keyed by name supply each column's MaxLength. ToDictionary throws if the CRM
        // returns two fields with the same name.
        return (repository, module, (await repository.GetFieldsAsync(module)).ToDictionary(f => f.Name));
    }

    private async Task RunAsync(List<ColumnNameSelectable> columns)
    {
        try
        {
            var (repository, module, fields) = await ConnectAsync();
            // This first read only counts rows: the last row number seen becomes the logged total,
            // or 0 when no row comes.
            var total = 0;
            await foreach (var count in readCsvFileAsync(false, true, 0))
                total = count.RowNumber;
            await log(LogEventLevel.Information, $"Import of {total} row(s) into {module} started.");
            // This second read yields the rows to import, each with its number and cell texts.
            await foreach (var row in readCsvFileAsync(false, false, 0))
            {
                try
                {
                    var (values, filter) = await BuildValuesAsync(repository, columns, row.RowValues, fields, createNothing: false);
                    await log(LogEventLevel.Information, $"Row {row.RowNumber}: {await WriteRowAsync(repository, module, values, filter)}");
                }
                catch (Exception ex)
                {
                    // A failing row is counted and logged, and the loop moves on unless the pause
                    // option holds it.
                    _failed++;
                    await log(LogEventLevel.Error, $"Row {row.RowNumber}: {ex.Message}");
                    // ImportPause sets view-model button properties, so it runs on the UI thread.
                    // The check below then holds the loop right after this row.
                    if (viewModel.PauseOnException)
                        await Dispatcher.UIThread.InvokeAsync(ImportPause);
                }
                // Checked after every row: the loop waits here until CONTINUE or CANCEL completes
                // the task.
                if (_pause is { } pause)
                {
                    await log(LogEventLevel.Information, $"Import paused after row {row.RowNumber}.");
                    await pause.Task;
                }
                // Checked after the pause, so a cancel given while paused stops the loop at once
                // instead of after one more row.
                if (_cancelRequested)
                {
                    await log(LogEventLevel.Warning, $"Import cancelled after row {row.RowNumber}.");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when connecting, loading fields or reading the file fails, which ends the
            // whole import. Row errors are caught inside the loop.
            await log(LogEventLevel.Error, $"Import failed: {ex.Message}");
        }
        finally
        {
            await log(LogEventLevel.Information,
                $"Import finished: {_created} created, {_updated} updated, {_skipped} skipped, {_failed} failed.");
            // Posted because this runs on a background thread and the button flags are bound to
            // the UI.
            Dispatcher.UIThread.Post(() => SetButtons(running: false, paused: false));
        }
    }

    /// <summary>Creates or updates by the mode radios; returns the row's outcome.</summary>
    private async Task<string> WriteRowAsync(CrmRepository repository, string module, Dictionary<string, object?> values, Dictionary<string, string> filter)
    {
        // Only-create mode never looks for matches, so every row is created. The other modes need
        // a non-empty update filter.
        List<string> found = viewModel.OnlyCreate ? [] : await FindMatchesAsync(repository, module, filter);
        IReadOnlyList<string> affected;
        string outcome;
        // Creates a new record when nothing matches, unless only updating is allowed.
        if (found.Count == 0 && !viewModel.OnlyUpdate)
        {
            affected = [await repository.CreateRecordAsync(module, values)];
            _created++;
            outcome = $"created {affected[0]}";
        }
        else
        {
            // For example, three matches with "first" update one record. With neither first nor
            // all chosen, nothing is updated and the row counts as skipped. A single match is
            // updated under any choice.
            affected = MultipleMatchHandlingExtensions
                .FromChoices(viewModel.UpdateFirstOnMultipleMatches, viewModel.UpdateAllOnMultipleMatches)
                .Choose(found);
            foreach (var id in affected)
                await repository.UpdateRecordAsync(module, id, values);
            _updated += affected.Count;
            if (affected.Count == 0)
                _skipped++;
            outcome = affected.Count > 0 ? $"updated {string.Join(", ", affected)}"
                : found.Count == 0 ? "skipped, no record matches the update filter"
                : $"skipped, {found.Count} records match the update filter";
        }
        // Formulas run on each created or updated record after its write; skipped rows run none.
        if (viewModel.RunFieldFormulas)
            foreach (var id in affected)
                await repository.RunFormulasAsync(module, id);
        return outcome;
    }

    private static async Task<List<string>> FindMatchesAsync(CrmRepository repository, string module, Dictionary<string, string> filter)
    {
        // Without this check, an empty filter would send the records request with no conditions at
        // all.
        if (filter.Count == 0)
            throw new InvalidOperationException("No mapped column is marked as an update match column.");
        return (await repository.FindRecordsAsync(module, filter)).Select(r => r.Id).ToList();
    }

    /// <summary>The values of a row's mapped columns, and the update filter from its match columns.</summary>
    private static async Task<(Dictionary<string, object?> Values, Dictionary<string, string> Filter)> BuildValuesAsync(
        CrmRepository repository, List<ColumnNameSelectable> columns, List<string> cells, Dictionary<string, CrmField> fields, bool createNothing)
    {
        Dictionary<string, object?> values = [];
        Dictionary<string, string> filter = [];
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            if (!column.IsColumnEnabledOverall)
                continue;
            // Cells pair with columns by position. A row shorter than the column list gets "" for
            // the missing cells, which then follow the empty-cell rules. A column with no field of
            // its name gets no length limit.
            var (include, value) = await ColumnValueAsync(repository, column, i < cells.Count ? cells[i] : "",
                fields.GetValueOrDefault(column.Name)?.MaxLength, createNothing);
            if (!include)
                continue;
            values[column.Name] = value;
            // Only string values enter the filter as they are; a null or a list of relation ids
            // becomes "". A column that is left out appears in neither dictionary.
            if (column.IsUpdateMatchColumn)
                filter[column.Name] = value as string ?? "";
        }
        return (values, filter);
    }

    /// <summary>One cell's value by its column's rules; Include is false when the field is left out.</summary>
    private static async Task<(bool Include, object? Value)> ColumnValueAsync(
        CrmRepository repository, ColumnNameSelectable column, string cell, int? maxLength, bool createNothing)
    {
        // An empty cell takes the first checked option: leave out, null, the custom string, and
        // otherwise "". Empty cells skip the regex, relation and truncation steps, so a custom
        // replacement is never shortened.
        if (cell.Length == 0)
            return column.IsEmptyIgnoreChecked ? (false, null)
                : column.IsEmptyToNullChecked ? (true, null)
                : (true, column.IsEmptyToCustomStringChecked ? column.EmptyReplacementString : "");

        // A regex with no match gives "", which still passes through the relation and truncation
        // steps instead of counting as empty.
        var text = column.IsRegexChecked
            ? TextRules.ApplyRegex(cell, column.RegexString,
                MultipleMatchHandlingExtensions.FromChoices(column.IsRegexFirstChecked, column.IsRegexAllChecked))
            : cell;
        object? value = text;
        // With dummy creation but no relation lookup, the text is taken as an id in the related
        // module.
        if (column.IsRelationChecked || column.CreateDummyDataIfIdNotFound)
        {
            var relationModule = Helpers.EnsureNotNull(column.SelectedRelationModule, "related record's module");
            // Creates an empty record in the related module only when called, and only during a
            // real import; otherwise it gives null.
            async Task<string?> CreateDummyAsync() => column.CreateDummyDataIfIdNotFound && !createNothing
                ? await repository.CreateRecordAsync(relationModule, new Dictionary<string, object?>())
                : null;
            if (column.IsRelationChecked)
            {
                var handling = MultipleMatchHandlingExtensions.FromChoices(column.IsRelationFirstChecked, column.IsRelationAllChecked);
                // The "q" key searches every field of the related module for the text.
                var ids = (await repository.FindRecordsAsync(relationModule, [new("q", text)])).Select(r => r.Id).ToList();
                var chosen = handling.Choose(ids);
                // With matches 7 and 9, "first" gives "7", "all" gives the list ["7","9"] and
                // neither gives null. A single match gives its id under any choice. No match gives
                // a dummy id or null.
                value = ids.Count == 0 ? await CreateDummyAsync()
                    : ids.Count > 1 && handling == MultipleMatchHandling.All ? chosen
                    : chosen.FirstOrDefault();
            }
            else if (await repository.GetRecordAsync(relationModule, text) is null)
            {
                // An id whose related record exists is kept; otherwise a dummy's id, or null,
                // replaces it.
                value = await CreateDummyAsync();
            }
        }
        // Only strings are truncated, to the target field's MaxLength; null values and id lists
        // pass unchanged.
        if (column.IsTruncateChecked && value is string s)
            value = TextRules.Truncate(s, maxLength);
        return (true, value);
    }
}
