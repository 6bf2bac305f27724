using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary.ViewModels;

namespace CrmCsvImporter.Tests;

public class ConfigurationWindowTests
{
    /// <summary>Presses the answer in the message box that the window shows next.</summary>
    private static void AnswerNextMessageBox(Window owner, string answer)
    {
        // Polls every 50 ms because the message box only appears after the caller's next action,
        // which runs after this method has returned.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            // Searches every window the owner owns for a button whose visual tree contains a
            // TextBlock with exactly the answer text; while no such box exists, the tick returns
            // and the timer keeps running.
            var button = owner.OwnedWindows.SelectMany(w => w.GetVisualDescendants()).OfType<Button>()
                .FirstOrDefault(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == answer));
            if (button is null)
                return;
            timer.Stop();
            // Runs the button's command directly with its parameter rather than raising a click
            // event.
            button.Command!.Execute(button.CommandParameter);
        };
        timer.Start();
    }

    [AvaloniaFact]
    public async Task ClosingWithEditedLabelAsksToSave()
    {
        using var crm = await CrmStubServer.StartAsync();
        var main = Ui.OpenWindow(crm);
        main.ViewModel().SelectedModule = "Contacts";

        async Task<(ConfigurationWindow Window, ConfigurationManagementViewModel Vm)> OpenAndEditAsync(string label)
        {
            main.Click("EDIT MODULE FIELD LABELS");
            await Ui.Until(() => main.OwnedWindows.OfType<ConfigurationWindow>().Any(w => w.IsVisible), "configuration window");
            var window = main.OwnedWindows.OfType<ConfigurationWindow>().Single(w => w.IsVisible);
            var vm = (ConfigurationManagementViewModel)window.DataContext!;
            vm.Fields.Single(f => f.Name == "email").Label = label;
            Assert.True(vm.AreUnsavedChanges);
            return (window, vm);
        }
        async Task<string> CrmLabelAsync() => (await crm.Repository.GetFieldsAsync("Contacts")).Single(f => f.Name == "email").Label;

        var (cancelled, _) = await OpenAndEditAsync("Cancelled");
        AnswerNextMessageBox(cancelled, "Cancel");
        cancelled.Click("CLOSE");
        // Cancel keeps the window open with the edit still pending, so the second CLOSE prompts
        // again.
        Assert.True(cancelled.IsVisible);
        AnswerNextMessageBox(cancelled, "No");
        cancelled.Click("CLOSE");
        Assert.False(cancelled.IsVisible);
        Assert.Equal("Email", await CrmLabelAsync());

        var (saved, savedVm) = await OpenAndEditAsync("E-mail address");
        AnswerNextMessageBox(saved, "Yes");
        // Calling Close() directly goes through the same prompt as the CLOSE button.
        saved.Close();
        Assert.False(saved.IsVisible);
        // The save runs asynchronously, so the test waits for the unsaved flag to clear before it
        // reads the CRM.
        await Ui.Until(() => !savedVm.AreUnsavedChanges, "labels saved");
        Assert.Equal("E-mail address", await CrmLabelAsync());
    }
}
