/*
 * Checks that opening the module combo box logs in to the CRM and fills the module list, and that
 * a refused login is logged and leaves the list empty. The combo is found by its ItemsSource being
 * the view model's CrmModules.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace CrmCsvImporter.Tests;

public class LoginTests
{
    private static ComboBox ModuleComboBox(Window window) =>
        window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == window.ViewModel().CrmModules);

    [AvaloniaFact]
    public async Task OpeningModuleComboLoadsModulesAndRefusedLoginIsLogged()
    {
        using var crm = await CrmStubServer.StartAsync();
        var window = Ui.OpenWindow(crm);
        var vm = window.ViewModel();
        vm.CsvFileFullPath = Ui.CsvFile("a\n1\n");

        // Opening the combo twice still gives two modules and one URL history entry, so a second
        // opening adds no duplicates.
        for (var i = 0; i < 2; i++)
        {
            ModuleComboBox(window).IsDropDownOpen = true;
            await Ui.Until(() => vm.CrmModules.Count == 2, "module list");
            ModuleComboBox(window).IsDropDownOpen = false;
        }
        Assert.Equal(["Accounts", "Contacts"], vm.CrmModules);
        Assert.Equal([crm.Url], vm.CrmUrlHistory);

        var refused = Ui.OpenWindow(crm);
        refused.ViewModel().CsvFileFullPath = vm.CsvFileFullPath;
        refused.ViewModel().CrmPassword = "wrong";
        ModuleComboBox(refused).IsDropDownOpen = true;
        await Ui.Until(() => refused.Logged("refused the login"), "refused login logged");
        Assert.Empty(refused.ViewModel().CrmModules);
    }
}
