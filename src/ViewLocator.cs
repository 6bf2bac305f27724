/*
 * Maps a view model to its view by naming convention. Build swaps "ViewModel" for "View" in the
 * model's full type name, loads that type by reflection and instantiates it. Match limits this to
 * ViewModelBase instances.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CrmCsvImporterAvalonia.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace CrmCsvImporterAvalonia;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
#pragma warning disable IL2057
        // Every occurrence is replaced, ordinal and case-sensitive; a namespace segment such as
        // ViewModels also becomes Views.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with an assembly-less name searches only the calling assembly and the core
        // library, and returns null on no match.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        // When no view type is found, a placeholder shows the name that was tried.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
