/*
 * Holds one CSV column's import settings as an observable view model that the UI binds to: the
 * target field name, how empty fields are handled, regex matching, relation lookup and truncation.
 * Each editable setting is a generated property from the toolkit's ObservableProperty attribute.
 * The read-only Is…Enabled flags are derived from those booleans. NotifyPropertyChangedFor on
 * their source fields raises change events for them too, so dependent controls refresh. ToString
 * dumps every public instance property through reflection, generated ones included.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CrmCsvImporterLibrary;
namespace CrmCsvImporterAvalonia.Views;
public partial class ColumnNameSelectable : ObservableObject
{
    /// <summary>
    /// Re-raised whenever Name changes, because Name's NotifyPropertyChangedFor names this
    /// property.
    /// </summary>
    public bool IsColumnEnabledOverall => MainWindow.IsValidColumnName(Name);

    [ObservableProperty]
    private ObservableCollection<string> possibleFieldNames = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsColumnEnabledOverall))]
    private string name = "";

    [ObservableProperty]
    private bool isUpdateMatchColumn;

    [ObservableProperty]
    private bool isEmptyToEmptyChecked = true;

    [ObservableProperty]
    private string emptyReplacementString = "[empty csv field replacement]";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRegexEnabled))]
    private bool isRegexChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRelationModuleEnabled))]
    [NotifyPropertyChangedFor(nameof(IsRelationRadioEnabled))]
    private bool isRelationChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyToCustomStringEnabled))]
    private bool isEmptyToCustomStringChecked;

    [ObservableProperty]
    private bool isEmptyToNullChecked;

    [ObservableProperty]
    private bool isEmptyIgnoreChecked;

    public bool IsRegexEnabled => IsRegexChecked;
    /// <summary>
    /// Depends on two sources, and both IsRelationChecked and CreateDummyDataIfIdNotFound notify
    /// for it. The module selector therefore stays enabled while either one is true.
    /// </summary>
    public bool IsRelationModuleEnabled => IsRelationChecked || CreateDummyDataIfIdNotFound;
    public bool IsRelationRadioEnabled => IsRelationChecked;
    public bool IsEmptyToCustomStringEnabled => IsEmptyToCustomStringChecked;

    [ObservableProperty]
    private string? selectedRelationModule;

    [ObservableProperty]
    private bool isRelationNoneChecked = true;

    [ObservableProperty]
    private bool isRelationFirstChecked;

    [ObservableProperty]
    private bool isRelationAllChecked;

    [ObservableProperty]
    private bool isTruncateChecked = true;

    [ObservableProperty]
    private string regexString = @"([a-zA-Z0-9._%+\-]+)@([a-zA-Z0-9.-]+)\.([a-zA-Z]{2,4})";

    [ObservableProperty]
    private bool isRegexNoneChecked = true;

    [ObservableProperty]
    private bool isRegexAllChecked;

    [ObservableProperty]
    private bool isRegexFirstChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRelationModuleEnabled))]
    private bool createDummyDataIfIdNotFound;
    public override string ToString()
    {
        var sb = new StringBuilder();

        // Use reflection to iterate through all properties
        PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

        // An index loop rather than foreach lets the code tell when it has reached the last
        // property.
        for (int i = 0; i < properties.Length; i++)
        {
            PropertyInfo prop = properties[i];


            // Only include readable properties
            if (!prop.CanRead)
                continue;

            object? value;
            // A getter that throws becomes the text "<error>" instead of ending the whole dump.
            try
            {
                value = prop.GetValue(this);
            }
            catch
            {
                value = "<error>";
            }

            // Produces pairs like "IsRegexChecked=False", and a null value such as an unset
            // SelectedRelationModule prints as "null".
            sb.Append(prop.Name).Append('=').Append(value ?? "null");

            if (i < properties.Length - 1)
                sb.Append(", ");
        }

        return sb.ToString();
    }
}
