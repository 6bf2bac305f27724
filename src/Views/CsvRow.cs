/*
 * Pairs a row number with an observable list of cell strings; the list reference itself never
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace CrmCsvImporterAvalonia.Views;

public partial class CsvRow : ObservableObject
{
    public int RowNumber { get; set; }
    public ObservableCollection<string> Cells { get; } = new();
}
