/*
 * Empty abstract base for view models that inherits property-change notification from
 * ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
