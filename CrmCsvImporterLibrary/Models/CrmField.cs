using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterLibrary.Models;

/// <summary>One field of a CRM module; the label notifies so the configuration window can track edits.</summary>
public partial class CrmField : ObservableObject
{
    public string Name { get; set; } = "";

    [ObservableProperty]
    private string label = "";

    /// <summary>null: no limit.</summary>
    public int? MaxLength { get; set; }
}
