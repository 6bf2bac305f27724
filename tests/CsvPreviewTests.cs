using Avalonia.Headless.XUnit;

namespace CrmCsvImporter.Tests;

public class CsvPreviewTests
{
    /// <summary>
    /// The file has one header line and four data rows, and the quoted third column contains the
    /// delimiter, so it only splits correctly with ';' as the delimiter and ''' as the quote.
    /// </summary>
    private const string SemicolonCsv = "FirstName;lastname;'e;mail'\nAnn;Lee;'a;b'\nBob;Ray;x\nCid;Poe;y\nDan;Oak;z\n";

    [AvaloniaFact]
    public async Task HeaderAndRowRangeFollowReadingOptions()
    {
        using var crm = await CrmStubServer.StartAsync();
        var window = Ui.OpenWindow(crm);
        var vm = window.ViewModel();
        vm.CsvFileFullPath = Ui.CsvFile(SemicolonCsv);
        vm.SelectedCsvDelimiterSymbol = ";";
        vm.SelectedCsvQuoteSymbol = "'";
        vm.SelectedModule = "Contacts";

        window.Click("RELOAD IMPORT PREVIEW TABLE HEADER");
        await Ui.Until(() => vm.PreviewGridColumns.Count == 3, "preview header");
        // Header names come out lowercased, and the quoted third header gives an empty column
        // name.
        Assert.Equal(["firstname", "lastname", ""], vm.PreviewGridColumns.Select(c => c.Name));
        Assert.Equal(["", "firstname", "lastname", "fullname", "email", "note", "account", "partners"], vm.PreviewGridColumns[0].PossibleFieldNames);
        Assert.True(vm.ImportControlsEnabled);

        vm.PreviewRowStart = 2;
        vm.PreviewRowEnd = 3;
        window.Click("UPDATE IMPORT PREVIEW TABLE ROWS");
        await Ui.Until(() => vm.PreviewGridItemsSource.Count == 2, "preview rows");
        // With a header, rows 2-3 are Bob and Cid: row 1 is Ann, the first line after the header.
        Assert.Equal([2, 3], vm.PreviewGridItemsSource.Select(r => r.RowNumber));
        Assert.Equal(["Bob", "Ray", "x"], vm.PreviewGridItemsSource[0].Cells);

        // Without a header the header line is row 1 and the columns are named by position.
        vm.CsvHasHeader = false;
        window.Click("RELOAD IMPORT PREVIEW TABLE HEADER");
        await Ui.Until(() => vm.PreviewGridColumns.FirstOrDefault()?.Name == "", "header-less columns");
        Assert.False(vm.ImportControlsEnabled);
        vm.PreviewRowStart = 1;
        vm.PreviewRowEnd = 2;
        window.Click("UPDATE IMPORT PREVIEW TABLE ROWS");
        await Ui.Until(() => vm.PreviewGridItemsSource[0].RowNumber == 1, "header-less rows");
        // Cells keep their original case and lose their quotes, so 'e;mail' reads as e;mail.
        Assert.Equal(["FirstName", "lastname", "e;mail"], vm.PreviewGridItemsSource[0].Cells);
        Assert.Equal(["Ann", "Lee", "a;b"], vm.PreviewGridItemsSource[1].Cells);

        // A start after the end is logged and changes nothing.
        vm.PreviewRowStart = 5;
        window.Click("UPDATE IMPORT PREVIEW TABLE ROWS");
        // PreviewRowEnd is still 2 from the step before, so the range is logged as 5-2.
        await Ui.Until(() => window.Logged("Preview rows 5-2"), "range warning");
        // The two header-less rows from the previous load are still shown.
        Assert.Equal(2, vm.PreviewGridItemsSource.Count);
    }

    [AvaloniaFact]
    public async Task ShortRowIsAnErrorWhenMissingFieldsArePrevented()
    {
        var window = Ui.OpenWindow();
        var vm = window.ViewModel();
        // The third line has one cell where the header has two.
        vm.CsvFileFullPath = Ui.CsvFile("a,b\n1,2\n3\n");
        vm.PreventReadingOnMissingField = true;

        window.Click("UPDATE IMPORT PREVIEW TABLE ROWS");

        await Ui.Until(() => window.Logged("Reading the CSV preview rows failed"), "short row error");
        // The failure leaves the preview empty rather than showing the rows read before it.
        Assert.Empty(vm.PreviewGridItemsSource);
    }
}
