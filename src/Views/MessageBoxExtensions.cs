using Avalonia.Controls;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace CrmCsvImporterAvalonia.Views;

public static class MessageBoxExtensions
{
    /// <summary>
    /// Shows MsBox's standard box as a dialog of the window. Callers read .Result on the UI thread,
    /// so the dialog is waited for in a nested dispatcher frame and the task returned is complete.
    /// </summary>
    public static Task<ButtonResult> ShowMessageAsync(this Window owner, string title, string text, ButtonEnum buttons)
    {
        var dialog = MessageBoxManager.GetMessageBoxStandard(title, text, buttons).ShowWindowDialogAsync(owner);
        using var closed = new CancellationTokenSource();
        dialog.ContinueWith(_ => closed.Cancel(), TaskContinuationOptions.ExecuteSynchronously);
        if (!dialog.IsCompleted)
            Dispatcher.UIThread.MainLoop(closed.Token);
        return dialog;
    }
}
