/*
 * Checks the settings file that MainWindow writes when it closes and reads when it opens, at the
 * path GetCurrentSettingsFilePath gives inside the test run's own config folder. Every test that
 * writes the file or a folder there removes it in finally, so later windows start from defaults.
 * The tests cover a round trip that leaves out the password, a close that still happens when
 * saving fails, GenerateSettings restoring job settings but not global ones, and a broken file
 * that is logged and ignored.
 */
using Avalonia.Headless.XUnit;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;

namespace CrmCsvImporter.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task SettingsWrittenOnCloseComeBackWithoutPassword()
    {
        var path = MainWindow.GetCurrentSettingsFilePath();
        try
        {
            var window = Ui.OpenWindow();
            var vm = window.ViewModel();
            vm.CrmUrl = "http://crm.test";
            vm.CrmPassword = "hunter2";
            vm.SelectedCsvDelimiterSymbol = ";";
            vm.OnlyCreate = false;
            vm.CreateAndUpdate = true;
            vm.UiScale = 1.5;
            vm.CrmUrlHistory.Add("http://crm.test");

            // Closing writes the settings, and the wait confirms the window really closed after
            // the save.
            window.Close();
            await Ui.Until(() => !window.IsVisible, "window closed after saving");

            var reopened = Ui.OpenWindow().ViewModel();
            Assert.Equal(("http://crm.test", ";", true, 1.5), (reopened.CrmUrl, reopened.SelectedCsvDelimiterSymbol, reopened.CreateAndUpdate, reopened.UiScale));
            Assert.Equal(["http://crm.test"], reopened.CrmUrlHistory);
            // The password comes back empty and does not appear anywhere in the written file.
            Assert.Equal("", reopened.CrmPassword);
            Assert.DoesNotContain("hunter2", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [AvaloniaFact]
    public async Task WindowClosesWhenSettingsCannotBeSaved()
    {
        var path = MainWindow.GetCurrentSettingsFilePath();
        // A folder where the file goes makes the save fail.
        Directory.CreateDirectory(path);
        try
        {
            var window = Ui.OpenWindow();
            window.Close();
            await Ui.Until(() => !window.IsVisible, "window closed after a failed save");
            Assert.True(window.Logged("settings.json"));
        }
        finally
        {
            Directory.Delete(path);
        }
    }

    [AvaloniaFact]
    public void SettingsFileRestoresJobSettingsOnly()
    {
        var vm = Ui.OpenWindow().ViewModel();
        vm.CsvHasHeader = false;
        vm.PreviewRowEnd = 42;
        var json = GenerateSettings.ToJson(vm, includeGlobal: false);
        vm.CsvHasHeader = true;
        vm.PreviewRowEnd = 3;
        // UiScale is changed after ToJson. With includeGlobal false it is not restored, so it
        // stays 2 while the job settings return to false and 42.
        vm.UiScale = 2;

        GenerateSettings.Apply(vm, json, includeGlobal: false);

        Assert.Equal((false, 42, 2.0), (vm.CsvHasHeader, vm.PreviewRowEnd, vm.UiScale));
    }

    [AvaloniaFact]
    public async Task BrokenSettingsFileIsLoggedAndChangesNothing()
    {
        var path = MainWindow.GetCurrentSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // PreviewRowEnd has a string where a number belongs. The whole file is rejected, so
        // CsvHasHeader keeps its default of true even though its own value is valid.
        File.WriteAllText(path, """{"CsvHasHeader": false, "PreviewRowEnd": "many"}""");
        try
        {
            var window = Ui.OpenWindow();
            await Ui.Until(() => window.Logged("Loading settings from"), "settings error");
            Assert.True(window.ViewModel().CsvHasHeader);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
