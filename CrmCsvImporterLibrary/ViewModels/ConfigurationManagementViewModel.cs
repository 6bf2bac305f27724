/*
 * Loads one CRM module's fields into an observable list and records which fields change, so that
 * saving sends only the edited labels back to the CRM. LoadAsync must run first, because it hooks
 * each field's change notification to the pending set and the unsaved flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CrmCsvImporterLibrary.Models;
using CrmCsvImporterLibrary.Repositories;

namespace CrmCsvImporterLibrary.ViewModels;

/// <summary>
/// The fields of one CRM module. Editing a label marks unsaved changes; SaveCommand writes the
/// changed labels to the CRM.
/// </summary>
public partial class ConfigurationManagementViewModel(CrmRepository repository, string module) : ObservableObject
{
    private readonly HashSet<CrmField> _changedFields = [];

    public string Module => module;

    public ObservableCollection<CrmField> Fields { get; } = [];

    [ObservableProperty]
    private bool areUnsavedChanges;

    public async Task LoadAsync()
    {
        foreach (var field in await repository.GetFieldsAsync(module))
        {
            field.PropertyChanged += (_, _) =>
            {
                _changedFields.Add(field);
                AreUnsavedChanges = true;
            };
            Fields.Add(field);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A copy is iterated because each field leaves the set once its rename succeeds. If a
        // rename throws, the fields not yet sent stay pending and the unsaved flag stays set.
        foreach (var field in _changedFields.ToList())
        {
            await repository.RenameFieldAsync(module, field.Name, field.Label);
            _changedFields.Remove(field);
        }
        AreUnsavedChanges = false;
    }
}
