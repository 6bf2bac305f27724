/*
 * Holds the main window's state as bindable properties: CRM login and module, CSV reading options,
 * preview rows and columns, import mode, button states and the log. Properties marked
 * [SaveSetting] go into import settings files and those marked [SaveSettingGlobal] into the app's
 * own settings, both found by reflection. Read-only flags derived from other properties are
 * refreshed through NotifyPropertyChangedFor, or, for ImportControlsEnabled, through change events
 * of the preview columns.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CrmCsvImporterAvalonia.Views;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// The main window's state. [SaveSetting] values belong to an import job, [SaveSettingGlobal]
/// ones to the app; the password is never saved.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    public MainWindowViewModel()
    {
        // Adding or removing columns can change whether any column is enabled, so every collection
        // change re-raises ImportControlsEnabled. A Clear raises a reset with no NewItems, hence
        // the empty fallback.
        PreviewGridColumns.CollectionChanged += (_, e) =>
        {
            foreach (ColumnNameSelectable column in e.NewItems ?? Array.Empty<ColumnNameSelectable>())
                column.PropertyChanged += OnColumnChanged;
            OnPropertyChanged(nameof(ImportControlsEnabled));
        };
    }

    /// <summary>
    /// Only the overall enable flag affects ImportControlsEnabled; other column changes are
    /// ignored.
    /// </summary>
    private void OnColumnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ColumnNameSelectable.IsColumnEnabledOverall))
            OnPropertyChanged(nameof(ImportControlsEnabled));
    }

    [ObservableProperty]
    [property: SaveSettingGlobal]
    private double uiScale = 1;

    [ObservableProperty]
    [property: SaveSettingGlobal]
    private ObservableCollection<string> crmUrlHistory = [];

    /// <summary>The Velopack feed that UPDATE TO NEWEST VERSION reads; set in settings.json.</summary>
    [ObservableProperty]
    [property: SaveSettingGlobal]
    private string updateFeedUrl = "";

    [ObservableProperty]
    [property: SaveSetting]
    private string crmUrl = "";

    [ObservableProperty]
    [property: SaveSetting]
    private string crmUsername = "";

    [ObservableProperty]
    private string crmPassword = "";

    /// <summary>
    /// Changing the path re-raises ImportSettingsEnabled, which is true only for a non-empty path.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportSettingsEnabled))]
    [property: SaveSetting]
    private string? csvFileFullPath;

    [ObservableProperty]
    [property: SaveSetting]
    private bool csvHasHeader = true;

    public ObservableCollection<string> CsvQuoteSymbols { get; } = ["\"", "'"];

    [ObservableProperty]
    [property: SaveSetting]
    private string selectedCsvQuoteSymbol = "\"";

    /// <summary>"Tab" stands for the tab character.</summary>
    public ObservableCollection<string> CsvDelimiterSymbols { get; } = [",", ";", "Tab", "|"];

    [ObservableProperty]
    [property: SaveSetting]
    private string selectedCsvDelimiterSymbol = ",";

    public ObservableCollection<string> CsvEscapeSymbols { get; } = ["\"", "\\", "'"];

    [ObservableProperty]
    [property: SaveSetting]
    private string selectedCsvEscapeSymbol = "\"";

    /// <summary>
    /// IsCsvCommentSymbolEnabled mirrors this flag, so the comment symbol choice is active only
    /// while comments are on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCsvCommentSymbolEnabled))]
    [property: SaveSetting]
    private bool csvCommentsEnabled;

    public ObservableCollection<string> CsvCommentSymbols { get; } = ["#", ";", "!"];

    [ObservableProperty]
    [property: SaveSetting]
    private string selectedCsvCommentSymbol = "#";

    [ObservableProperty]
    [property: SaveSetting]
    private bool preventReadingOnMissingField;

    public bool IsCsvCommentSymbolEnabled => CsvCommentsEnabled;

    public bool ImportSettingsEnabled => !string.IsNullOrEmpty(CsvFileFullPath);

    public ObservableCollection<string> CrmModules { get; } = [];

    /// <summary>
    /// Null until a module is picked; PreviewEnabled follows it, and the import throws while it is
    /// null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewEnabled))]
    [property: SaveSetting]
    private string? selectedModule;

    public bool PreviewEnabled => !string.IsNullOrEmpty(SelectedModule);

    [ObservableProperty]
    [property: SaveSetting]
    private int previewRowStart = 1;

    [ObservableProperty]
    [property: SaveSetting]
    private int previewRowEnd = 10;

    public ObservableCollection<CsvRow> PreviewGridItemsSource { get; } = [];

    /// <summary>
    /// Column i describes cell i of every row; the import pairs them by position.
    /// </summary>
    public ObservableCollection<ColumnNameSelectable> PreviewGridColumns { get; } = [];

    /// <summary>
    /// False when there are no columns or none is enabled.
    /// </summary>
    public bool ImportControlsEnabled => PreviewGridColumns.Any(c => c.IsColumnEnabledOverall);

    /// <summary>
    /// When set, the import pauses after any row that throws.
    /// </summary>
    [ObservableProperty]
    [property: SaveSetting]
    private bool pauseOnException;

    /// <summary>
    /// The import decides by OnlyCreate and OnlyUpdate alone: with both false, unmatched rows are
    /// created and matched records updated. UpdateFilterOptionsEnabled is the negation of
    /// OnlyCreate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateFilterOptionsEnabled))]
    [property: SaveSetting]
    private bool onlyCreate = true;

    [ObservableProperty]
    [property: SaveSetting]
    private bool onlyUpdate;

    [ObservableProperty]
    [property: SaveSetting]
    private bool createAndUpdate;

    public bool UpdateFilterOptionsEnabled => !OnlyCreate;

    /// <summary>
    /// The import reads only the first and all flags, and takes "none" whenever neither is set.
    /// </summary>
    [ObservableProperty]
    [property: SaveSetting]
    private bool updateNoneOnMultipleMatches = true;

    [ObservableProperty]
    [property: SaveSetting]
    private bool updateAllOnMultipleMatches;

    [ObservableProperty]
    [property: SaveSetting]
    private bool updateFirstOnMultipleMatches;

    /// <summary>
    /// When set, the import asks the CRM to run formulas on each record it created or updated.
    /// </summary>
    [ObservableProperty]
    [property: SaveSetting]
    private bool runFieldFormulas;

    /// <summary>
    /// Button states set by the import as it runs, pauses and ends; they are not saved. At first
    /// only start is enabled.
    /// </summary>
    [ObservableProperty]
    private bool startImportEnabled = true;

    [ObservableProperty]
    private bool pauseImportEnabled;

    [ObservableProperty]
    private bool continueImportEnabled;

    [ObservableProperty]
    private bool cancelImportEnabled;

    public ObservableCollection<string> LogMessages { get; } = [];
}
