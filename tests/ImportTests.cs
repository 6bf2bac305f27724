using System.Text.Json;
using Avalonia.Headless.XUnit;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary;
using CrmCsvImporterLibrary.Models;
using CrmCsvImporterLibrary.Util;

namespace CrmCsvImporter.Tests;

public class ImportTests
{
    /// <summary>A window logged in to the stand-in, with the CSV's header loaded for Contacts.</summary>
    private static async Task<MainWindow> PrepareAsync(CrmStubServer crm, string csv)
    {
        var window = Ui.OpenWindow(crm);
        var vm = window.ViewModel();
        vm.CsvFileFullPath = Ui.CsvFile(csv);
        vm.SelectedModule = "Contacts";
        window.Click("RELOAD IMPORT PREVIEW TABLE HEADER");
        // Column rules can only be set once the header has produced columns, so the helper waits
        // for them.
        await Ui.Until(() => vm.PreviewGridColumns.Count > 0, "preview header");
        return window;
    }

    private static async Task RunImportAsync(MainWindow window)
    {
        window.Click("START IMPORT");
        await Ui.Until(() => window.Logged("Import finished"), "import end");
        // Also waits for StartImportEnabled, so the caller sees the window idle and not just the
        // log line.
        await Ui.Until(() => window.ViewModel().StartImportEnabled, "idle buttons");
    }

    private static async Task<CrmRecord> ContactAsync(CrmStubServer crm, string firstname) =>
        Assert.Single(await crm.Repository.FindRecordsAsync("Contacts", [new("firstname", firstname)]));

    private static string? Text(CrmRecord record, string field) =>
        record.Values.TryGetValue(field, out var value) ? value.ValueKind == JsonValueKind.Null ? null : value.ToString() : "<absent>";

    [AvaloniaFact]
    public async Task ImportCreatesRecordsByColumnRules()
    {
        using var crm = await CrmStubServer.StartAsync();
        // Acme exists once and Twin twice, so relation lookups by name find one and two accounts.
        var acme = await crm.Repository.CreateRecordAsync("Accounts", new Dictionary<string, object?> { ["name"] = "Acme" });
        var twin1 = await crm.Repository.CreateRecordAsync("Accounts", new Dictionary<string, object?> { ["name"] = "Twin" });
        var twin2 = await crm.Repository.CreateRecordAsync("Accounts", new Dictionary<string, object?> { ["name"] = "Twin" });
        var window = await PrepareAsync(crm, """
            firstname,lastname,email,account,partners,note
            Ann,Lee-Longername,x a@b.com y c@d.org,Acme,Twin,
            Bob,,,Nobody,,hi
            """);
        var vm = window.ViewModel();
        var columns = vm.PreviewGridColumns;
        // Indexes follow the CSV header: 1 lastname, 2 email, 3 account, 4 partners, 5 note.
        columns[1].IsEmptyToNullChecked = true;
        columns[2].IsRegexChecked = true;
        columns[2].IsRegexAllChecked = true;
        columns[2].IsEmptyIgnoreChecked = true;
        columns[3].IsRelationChecked = true;
        columns[3].SelectedRelationModule = "Accounts";
        // When no account is found, column 3 creates a placeholder account instead of failing the
        // row.
        columns[3].CreateDummyDataIfIdNotFound = true;
        columns[4].IsRelationChecked = true;
        columns[4].SelectedRelationModule = "Accounts";
        columns[4].IsRelationAllChecked = true;
        columns[4].IsEmptyIgnoreChecked = true;
        columns[5].IsEmptyToCustomStringChecked = true;
        columns[5].EmptyReplacementString = "n/a";
        // With formulas on, fullname is built from the stored first and last name, so it shows the
        // truncated lastname.
        vm.RunFieldFormulas = true;

        await RunImportAsync(window);

        Assert.True(window.Logged("2 created, 0 updated, 0 skipped, 0 failed"));
        var ann = await ContactAsync(crm, "Ann");
        // "Lee-Longername" is stored as "Lee-Longer" because truncation is on by default. The
        // refused-row test turns it off and gets a 400 instead.
        Assert.Equal("Lee-Longer", Text(ann, "lastname"));
        Assert.Equal("Ann Lee-Longer", Text(ann, "fullname"));
        // With all regex matches taken, both addresses are kept and joined with ", ".
        Assert.Equal("a@b.com, c@d.org", Text(ann, "email"));
        Assert.Equal(acme, Text(ann, "account"));
        // With all relations taken, both Twin accounts are stored as an array of ids in creation
        // order.
        Assert.Equal([twin1, twin2], ann.Values["partners"].EnumerateArray().Select(i => i.GetString()));
        Assert.Equal("n/a", Text(ann, "note"));
        var bob = await ContactAsync(crm, "Bob");
        // Bob's empty lastname is sent as a JSON null because of the empty-to-null rule.
        Assert.Null(Text(bob, "lastname"));
        // The empty-ignore rule leaves the field out of the request entirely, so the key is
        // absent.
        Assert.Equal("<absent>", Text(bob, "email"));
        Assert.Equal("<absent>", Text(bob, "partners"));
        Assert.Equal("hi", Text(bob, "note"));
        // Nobody matched no account, so a placeholder account was created and its id stored on
        // Bob.
        var dummy = Text(bob, "account")!;
        Assert.NotNull(await crm.Repository.GetRecordAsync("Accounts", dummy));
        Assert.DoesNotContain(dummy, new[] { acme, twin1, twin2 });
    }

    [Theory]
    [InlineData("a1 b2 c3", MultipleMatchHandling.None, "")]
    [InlineData("a1 b2 c3", MultipleMatchHandling.First, "a1")]
    [InlineData("a1 b2 c3", MultipleMatchHandling.All, "a1, b2, c3")]
    [InlineData("x b2 y", MultipleMatchHandling.None, "b2")]
    [InlineData("none", MultipleMatchHandling.All, "")]
    public void RegexTakesMatchesByChoice(string cell, MultipleMatchHandling onSeveral, string expected) =>
        Assert.Equal(expected, TextRules.ApplyRegex(cell, "[a-z][0-9]", onSeveral));

    [AvaloniaFact]
    public async Task UpdateRunUpdatesSingleMatchAndSkipsOthers()
    {
        using var crm = await CrmStubServer.StartAsync();
        // Ann exists once, Cid twice and Dan not at all, which gives one, two and zero matches on
        // firstname.
        var ann = await crm.Repository.CreateRecordAsync("Contacts", new Dictionary<string, object?> { ["firstname"] = "Ann", ["email"] = "old" });
        foreach (var _ in new[] { 1, 2 })
            await crm.Repository.CreateRecordAsync("Contacts", new Dictionary<string, object?> { ["firstname"] = "Cid" });
        var window = await PrepareAsync(crm, "firstname,email\nAnn,new@x.org\nCid,c@x.org\nDan,d@x.org\n");
        var vm = window.ViewModel();
        // With only-update, rows are matched on firstname: Ann matches once and is updated, Cid
        // matches twice and is skipped, and Dan matches nothing and is skipped instead of created.
        vm.PreviewGridColumns[0].IsUpdateMatchColumn = true;
        vm.OnlyUpdate = true;
        vm.OnlyCreate = false;

        // The match filter test needs loaded preview rows, and its log names the id of the single
        // matching record.
        window.Click("UPDATE IMPORT PREVIEW TABLE ROWS");
        await Ui.Until(() => vm.PreviewGridItemsSource.Count > 0, "preview rows");
        window.Click("TEST UPDATE MATCH FILTER");
        await Ui.Until(() => window.Logged($"matches 1 Contacts record(s): {ann}"), "filter test");

        await RunImportAsync(window);

        Assert.True(window.Logged("0 created, 1 updated, 2 skipped, 0 failed"));
        Assert.Equal("new@x.org", Text(await ContactAsync(crm, "Ann"), "email"));
        // Neither Cid record was given an email, because an ambiguous match changes nothing.
        Assert.All(await crm.Repository.FindRecordsAsync("Contacts", [new("firstname", "Cid")]), r => Assert.Equal("<absent>", Text(r, "email")));
        Assert.Empty(await crm.Repository.FindRecordsAsync("Contacts", [new("firstname", "Dan")]));
    }

    [AvaloniaFact]
    public async Task RefusedRowPausesUntilContinueAndCancelStops()
    {
        using var crm = await CrmStubServer.StartAsync();
        var window = await PrepareAsync(crm, "firstname,lastname\nAnn,Far-too-long-name\nBob,Ray\n");
        var vm = window.ViewModel();
        vm.PreviewGridColumns[1].IsTruncateChecked = false;
        vm.PauseOnException = true;

        window.Click("START IMPORT");
        await Ui.Until(() => vm.ContinueImportEnabled, "pause after the refused row");
        // The import stops after the refused row 1 (Ann) and before Bob, so no contact exists yet,
        // and Pause is disabled while paused.
        Assert.True(window.Logged("Row 1: The CRM answered 400"));
        Assert.False(vm.PauseImportEnabled);
        Assert.Empty(await crm.Repository.FindRecordsAsync("Contacts", []));
        // Continue imports Bob and finishes, giving one created and one failed.
        window.Click("CONTINUE IMPORT");
        await Ui.Until(() => vm.StartImportEnabled, "import end");
        Assert.True(window.Logged("1 created, 0 updated, 0 skipped, 1 failed"));

        // The second run stops on Ann again, and Cancel ends it before Bob is created a second
        // time.
        window.Click("START IMPORT");
        await Ui.Until(() => vm.ContinueImportEnabled, "second pause");
        window.Click("CANCEL IMPORT");
        await Ui.Until(() => vm.StartImportEnabled, "cancelled import end");
        Assert.True(window.Logged("Import cancelled after row 1"));
        // The only contact is Bob from the first run.
        Assert.Single(await crm.Repository.FindRecordsAsync("Contacts", []));

        window.Click("START IMPORT");
        // Cancel is already enabled right after START, before the pause.
        Assert.True(window.Button("CANCEL IMPORT").IsEnabled);
        await Ui.Until(() => vm.ContinueImportEnabled, "third pause");
        window.Click("CANCEL IMPORT");
        await Ui.Until(() => vm.StartImportEnabled, "third import end");
    }
}
