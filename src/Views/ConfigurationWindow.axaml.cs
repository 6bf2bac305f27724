/*
 * Configuration editing window whose closing is guarded against unsaved changes. Every close,
 * whether from the close button or elsewhere, passes through OnClosing. OnClosing asks the view
 * model and, through a Yes/No/Cancel prompt, saves, discards or cancels the close. Double taps on
 * the window are marked handled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using CrmCsvImporterLibrary.Models;
using CrmCsvImporterLibrary.ViewModels;

namespace CrmCsvImporterAvalonia.Views;

public partial class ConfigurationWindow : Window
{
    public ConfigurationWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // only close if DataContext is ConfigurationManagementViewModel; OnClosing asks about unsaved changes
        if (DataContext is ConfigurationManagementViewModel)
        {
            Close();
        }
    }


    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A false answer means the user chose Cancel, so the window stays open.
        if (!CheckForUnsavedChanges())
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    private bool CheckForUnsavedChanges()
    {
        // No prompt is shown when the DataContext is not the configuration view model or nothing
        // is unsaved.
        if (DataContext is not ConfigurationManagementViewModel vm || !vm.AreUnsavedChanges) 
            return true;

        // Reading Result waits for the user's answer before the close decision is returned.
        var result = this.ShowMessageAsync("Unsaved Changes", 
            "You have unsaved configuration changes. Do you want to save before changing views?", 
            MsBox.Avalonia.Enums.ButtonEnum.YesNoCancel);
                
        if (result.Result == MsBox.Avalonia.Enums.ButtonResult.Yes)
        {
            // The save command runs before the window is allowed to close.
            vm.SaveCommand.Execute(null);
            return true;
        }

        // No discards changes and lets the close proceed; Cancel, or any other answer, returns
        // false.
        return result.Result == MsBox.Avalonia.Enums.ButtonResult.No;
    }

    private void FieldRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var sourceControl = sender as Control;
        // This fails when the sender is not a Control or its DataContext is not a CrmField.
        if (sourceControl?.DataContext is not CrmField dragProperty)
        {
            Console.WriteLine("No data context");
            return;
        }
    }

    private void ConfigurationWindow_DoubleTapped(object? sender, RoutedEventArgs e)
    {
        e.Handled = true; // Prevents the window from maximizing
    }
}
