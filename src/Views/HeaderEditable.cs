/*
 * Stores a column name, empty by default, that raises change notifications through its generated
 * ColumnName property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.Views;

public partial class HeaderEditable : ObservableObject
{
    [ObservableProperty]
    private string columnName = "";
}
