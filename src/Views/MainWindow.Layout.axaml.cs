/*
 * Builds the main window's control tree in code instead of markup, binds each control to a
 * view-model property by path name, and wires buttons to handlers for settings, CSV selection,
 * module field labels, updates and import control. InitializeComponent first adds an unscaled
 * settings section, then a LayoutTransformControl whose scale follows UiScale and holds the login,
 * CSV, import settings and logging sections. Three controls are kept in fields and registered in a
 * name scope so other members can reach them. Handlers report results through
 * LogAndScrollLogListToEnd, and the update, log-folder and field-label handlers log any exception
 * instead of letting it leave an async void method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using CrmCsvImporterLibrary.Util;
using CrmCsvImporterLibrary.ViewModels;
using CrmCsvImporterAvalonia.Utils;
using CsvHelper;
using Serilog;
using Serilog.Events;
using System;
using System.Linq;
using Velopack;
using Velopack.Sources;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned only in InitializeComponent, so these fields are usable only after it has run.
    /// </summary>
    private DataGrid PreviewGrid = null!;
    private ScrollViewer LogFieldScroller = null!;
    private ListBox LogList = null!;

    /// <summary>
    /// Path-only bindings resolve against the window's DataContext. The ScaleTransform has no
    /// DataContext of its own, so it binds to DataContext.UiScale with Source = this. The name
    /// scope is attached and completed only after all three controls are registered.
    /// </summary>
    private void InitializeComponent()
    {
        NameScope nameScope = new();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CrmCsvImporterAvalonia/Assets/crmservice-bright.ico")));
        Title = "CRM CSV importer tool";
        WindowState = WindowState.Maximized;

        StackPanel rootPanel = new();
        Content = new ScrollViewer
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            BringIntoViewOnFocusChange = false,
            Content = rootPanel
        };

        // Settings section (outside of the scaled area)
        Border settingsSection = CreateSection("META SETTINGS V2", 5, Brushes.LightGray, out StackPanel settingsPanel);
        settingsPanel.Children.Add(CreateRow(
            Bound(new Slider { Width = 200, Minimum = 0, Maximum = 10, Margin = new Thickness(0, 0, 10, 0) }, Slider.ValueProperty, "UiScale"),
            Bound(new TextBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, TextBox.TextProperty, "UiScale"),
            CreateLabel("UI scale")));
        settingsPanel.Children.Add(CreateButton("SAVE SETTINGS TO FILE", SaveSettingsButton_Click));
        settingsPanel.Children.Add(CreateButton("LOAD SETTINGS FROM FILE", LoadSettingsButton_Click));
        settingsPanel.Children.Add(CreateButton("UPDATE TO NEWEST VERSION", UpdateButton_Click));
        rootPanel.Children.Add(settingsSection);

        // Scaled area
        ScaleTransform scaleTransform = new();
        scaleTransform.Bind(ScaleTransform.ScaleXProperty, new Binding("DataContext.UiScale") { Source = this });
        scaleTransform.Bind(ScaleTransform.ScaleYProperty, new Binding("DataContext.UiScale") { Source = this });
        StackPanel scaledPanel = new() { Margin = new Thickness(0, 0, 20, 20) };
        rootPanel.Children.Add(new LayoutTransformControl
        {
            LayoutTransform = scaleTransform,
            Child = scaledPanel
        });

        // CRM login
        Border loginSection = CreateSection("CRM LOGIN", 5, Brushes.LightGray, out StackPanel loginPanel);
        loginPanel.Children.Add(CreateRow(
            Bound(Bound(new AutoCompleteBox { Width = 300, FilterMode = AutoCompleteFilterMode.Contains }, AutoCompleteBox.ItemsSourceProperty, "CrmUrlHistory"), AutoCompleteBox.TextProperty, "CrmUrl"),
            CreateLabel("CRM environment address (e.g. https://example-dev.crm.example)")));
        loginPanel.Children.Add(CreateRow(
            Bound(new TextBox { Width = 300 }, TextBox.TextProperty, "CrmUsername"),
            CreateLabel("CRM environment username")));
        loginPanel.Children.Add(CreateRow(
            Bound(new TextBox { Width = 300 }, TextBox.TextProperty, "CrmPassword"),
            CreateLabel("CRM environment password")));
        scaledPanel.Children.Add(loginSection);

        // CSV reading settings
        Border csvSection = CreateSection("CSV READING SETTINGS", 10, Brushes.LightGray, out StackPanel csvPanel);
        csvPanel.Children.Add(CreateRow(
            CreateButton("SELECT CSV", OpenFileButton_Clicked),
            CreateLabel("Selected CSV: "),
            Bound(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "CsvFileFullPath")));
        csvPanel.Children.Add(CreateCheckBox("The first row in the CSV is a header", "CsvHasHeader"));
        csvPanel.Children.Add(CreateRow(
            CreateComboBox("CsvQuoteSymbols", "SelectedCsvQuoteSymbol"),
            CreateLabel("CSV quote symbol")));
        StackPanel delimiterRow = CreateRow(
            CreateComboBox("CsvDelimiterSymbols", "SelectedCsvDelimiterSymbol"),
            CreateLabel("CSV delimiter symbol"));
        delimiterRow.Margin = new Thickness(0, 10, 0, 0);
        csvPanel.Children.Add(delimiterRow);
        StackPanel escapeRow = CreateRow(
            CreateComboBox("CsvEscapeSymbols", "SelectedCsvEscapeSymbol"),
            CreateLabel("CSV escape symbol"));
        escapeRow.Margin = new Thickness(0, 10, 0, 0);
        csvPanel.Children.Add(escapeRow);
        csvPanel.Children.Add(CreateCheckBox("Enable CSV comments", "CsvCommentsEnabled"));
        csvPanel.Children.Add(CreateRow(
            Bound(CreateComboBox("CsvCommentSymbols", "SelectedCsvCommentSymbol"), InputElement.IsEnabledProperty, "IsCsvCommentSymbolEnabled"),
            CreateLabel("CSV comment symbol")));
        csvPanel.Children.Add(CreateCheckBox("Prevent reading the CSV file if it has a missing field on a row", "PreventReadingOnMissingField"));
        scaledPanel.Children.Add(csvSection);

        // CRM import settings
        Border importSettingsSection = Bound(CreateSection("CRM IMPORT SETTINGS", 10, Brushes.LightGray, out StackPanel importSettingsPanel), InputElement.IsEnabledProperty, "ImportSettingsEnabled");
        ComboBox moduleComboBox = CreateComboBox("CrmModules", "SelectedModule");
        moduleComboBox.Width = 300;
        moduleComboBox.DropDownOpened += ComboBox_DropDownOpened;
        Button configurationButton = Bound(CreateButton("EDIT MODULE FIELD LABELS", ConfigurationButton_Click), InputElement.IsEnabledProperty, "PreviewEnabled");
        configurationButton.Margin = new Thickness(10, 0, 0, 0);
        importSettingsPanel.Children.Add(CreateRow(
            moduleComboBox,
            CreateLabel("Module to import CSV into"),
            configurationButton));

        Border previewSection = Bound(CreateSection("IMPORT PREVIEW TABLE", 10, new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0)), out StackPanel previewPanel), InputElement.IsEnabledProperty, "PreviewEnabled");
        Button reloadHeaderButton = CreateButton("RELOAD IMPORT PREVIEW TABLE HEADER", UpdateCsvPreviewColumns);
        reloadHeaderButton.Margin = new Thickness(0, 10, 0, 0);
        previewPanel.Children.Add(reloadHeaderButton);
        Button updateRowsButton = CreateButton("UPDATE IMPORT PREVIEW TABLE ROWS", UpdateCsvPreviewRows);
        updateRowsButton.Margin = new Thickness(10, 0, 0, 0);
        StackPanel previewRowsRow = CreateRow(
            Bound(new TextBox(), TextBox.TextProperty, "PreviewRowStart"),
            new TextBlock { Text = "-", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) },
            Bound(new TextBox(), TextBox.TextProperty, "PreviewRowEnd"),
            CreateLabel("Row numbers to preview"),
            updateRowsButton);
        previewRowsRow.Margin = new Thickness(0, 10, 0, 0);
        previewPanel.Children.Add(previewRowsRow);
        previewPanel.Children.Add(new TextBlock
        {
            Text = "The header row of the table below will be used for CSV import field mapping, please ensure the header row is correct. The Row Number column is excluded, of course.",
            Margin = new Thickness(0, 10, 0, 10)
        });
        PreviewGrid = Bound(new DataGrid
        {
            Name = "PreviewGrid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            RowBackground = Brushes.LightGray,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            MaxHeight = 1000,
            Margin = new Thickness(0, 0, 20, 0)
        }, DataGrid.ItemsSourceProperty, "PreviewGridItemsSource");
        nameScope.Register("PreviewGrid", PreviewGrid);
        previewPanel.Children.Add(PreviewGrid);
        importSettingsPanel.Children.Add(previewSection);

        importSettingsPanel.Children.Add(CreateCheckBox("CSV importing will be paused when an exception happens", "PauseOnException"));
        importSettingsPanel.Children.Add(CreateRow(
            CreateRadioButton("CreateUpdateRadio", "Only create records", "OnlyCreate", false),
            CreateRadioButton("CreateUpdateRadio", "Only update records", "OnlyUpdate", true),
            CreateRadioButton("CreateUpdateRadio", "Create AND update records (when no update match is found, create a new record)", "CreateAndUpdate", true)));
        importSettingsPanel.Children.Add(Bound(CreateRow(
            CreateRadioButton("UpdateFilterMatchRadio", "When the filter returns multiple records, update none of them", "UpdateNoneOnMultipleMatches", false),
            CreateRadioButton("UpdateFilterMatchRadio", "When the filter returns multiple records, update all of them", "UpdateAllOnMultipleMatches", true),
            CreateRadioButton("UpdateFilterMatchRadio", "When the filter returns multiple records, update the first one", "UpdateFirstOnMultipleMatches", true)),
            InputElement.IsEnabledProperty, "UpdateFilterOptionsEnabled"));
        importSettingsPanel.Children.Add(CreateButton("TEST UPDATE MATCH FILTER (will use the first row in the preview table for values)", TestUpdateMatchFilterButton_Click));
        importSettingsPanel.Children.Add(CreateCheckBox("Run field formulas for affected records", "RunFieldFormulas"));
        scaledPanel.Children.Add(importSettingsSection);

        // Import controls and logging
        Border controlsSection = Bound(CreateSection("IMPORT CONTROLS AND LOGGING", 10, Brushes.LightGray, out StackPanel controlsPanel), InputElement.IsEnabledProperty, "ImportControlsEnabled");
        StackPanel controlButtonsRow = CreateRow(
            Bound(CreateButton("START IMPORT", ImportStart), InputElement.IsEnabledProperty, "StartImportEnabled"),
            Bound(CreateButton("PAUSE IMPORT", ImportPause), InputElement.IsEnabledProperty, "PauseImportEnabled"),
            Bound(CreateButton("CONTINUE IMPORT", ImportContinue), InputElement.IsEnabledProperty, "ContinueImportEnabled"),
            Bound(CreateButton("CANCEL IMPORT", ImportCancel), InputElement.IsEnabledProperty, "CancelImportEnabled"),
            CreateButton("OPEN LOG FILE FOLDER", OpenLogFolderButton_Click));
        controlButtonsRow.Spacing = 10;
        controlButtonsRow.Margin = new Thickness(0, 10, 0, 10);
        controlsPanel.Children.Add(controlButtonsRow);

        LogList = Bound(new ListBox
        {
            Name = "LogList",
            Margin = new Thickness(0, 0, 20, 20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = new FontFamily("JetBrains Mono, Consolas, Courier New")
        }, ItemsControl.ItemsSourceProperty, "LogMessages");
        nameScope.Register("LogList", LogList);
        LogFieldScroller = new ScrollViewer
        {
            Name = "LogFieldScroller",
            MaxHeight = 500,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = LogList
        };
        nameScope.Register("LogFieldScroller", LogFieldScroller);
        controlsPanel.Children.Add(LogFieldScroller);
        scaledPanel.Children.Add(controlsSection);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Returns the target so bindings can be nested in one expression, as in Bound(Bound(box,
    /// ItemsSourceProperty, "CrmUrlHistory"), TextProperty, "CrmUrl"), which binds two properties
    /// of one control.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }

    /// <summary>
    /// The title is always the panel's first child, and callers add their rows below it through the
    /// out panel.
    /// </summary>
    private static Border CreateSection(string title, double cornerRadius, IBrush background, out StackPanel panel)
    {
        panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 20,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeight.Bold,
            Text = title
        });
        return new Border
        {
            Background = background,
            Margin = new Thickness(10),
            CornerRadius = new CornerRadius(cornerRadius),
            Padding = new Thickness(10),
            Child = panel
        };
    }

    /// <summary>
    /// Lays the controls out left to right in argument order.
    /// </summary>
    private static StackPanel CreateRow(params Control[] children)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.AddRange(children);
        return row;
    }

    /// <summary>
    /// The left margin of 10 separates the label from the control before it in a row.
    /// </summary>
    private static TextBlock CreateLabel(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0)
    };

    private static Button CreateButton(string content, EventHandler<RoutedEventArgs> handler)
    {
        Button button = new() { Content = content };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Binds IsChecked, so the box is checked or cleared as the bound property changes.
    /// </summary>
    private static CheckBox CreateCheckBox(string content, string path) =>
        Bound(new CheckBox { Content = content }, ToggleButton.IsCheckedProperty, path);

    /// <summary>
    /// ItemsSource is bound before SelectedItem, so the selection binding works against the bound
    /// item list.
    /// </summary>
    private static ComboBox CreateComboBox(string itemsPath, string selectedPath) =>
        Bound(Bound(new ComboBox(), ItemsControl.ItemsSourceProperty, itemsPath), SelectingItemsControl.SelectedItemProperty, selectedPath);

    /// <summary>
    /// Passing false for the first button in a row and true for the rest leaves a 10-unit gap
    /// between options that share a group.
    /// </summary>
    private static RadioButton CreateRadioButton(string groupName, string content, string path, bool indented)
    {
        RadioButton radioButton = new() { GroupName = groupName, Content = content };
        if (indented)
            radioButton.Margin = new Thickness(10, 0, 0, 0);
        return Bound(radioButton, ToggleButton.IsCheckedProperty, path);
    }

    /// <summary>
    /// Writes settings through GenerateSettings without showing any file picker.
    /// </summary>
    private void SaveSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        GenerateSettings generateSettings = new();
        generateSettings.GenerateSettingsTemplate();
    }

    private void ImportStart(object? sender, RoutedEventArgs e)
    {
        // Changes the window state only when it is not already maximized.
        if (WindowState != WindowState.Maximized)
            WindowState = WindowState.Maximized;

        import.ImportStart();
    }
    private void ImportPause(object? sender, RoutedEventArgs e) => import.ImportPause();
    private void ImportContinue(object? sender, RoutedEventArgs e) => import.ImportContinue();
    private void ImportCancel(object? sender, RoutedEventArgs e)
    {
        // The sender must be a Button, and it is disabled locally before cancelling so it cannot
        // be pressed again during the cancel.
        Button senderButton = (Button)sender;
        senderButton.IsEnabled = false;
        import.ImportCancel();
    }

    private async void OpenFileButton_Clicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select CSV",
            FileTypeFilter = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }, FilePickerFileTypes.All]
        });
        // Only the first picked file is used; a pick with no local path is ignored without a log
        // entry.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            _viewModel.CsvFileFullPath = path;
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Selected CSV: {path}");
        }
    }

    private async void OpenLogFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing if the folder exists, so the launcher always receives an existing
            // directory.
            Directory.CreateDirectory(Helpers.LogFolder);
            // A false result becomes an exception so it is logged by the same catch as other
            // failures.
            if (!await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Helpers.LogFolder)))
                throw new InvalidOperationException("the desktop did not open it");
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Opened the log file folder {Helpers.LogFolder}");
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Opening the log file folder {Helpers.LogFolder} failed: {ex.Message}");
        }
    }

    private async void LoadSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load settings from file",
            FileTypeFilter = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
        });
        // A cancelled picker, or a file without a local path, leaves the settings unchanged.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await LoadSettingsAsync(path, includeGlobal: false);
    }

    private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A blank feed address stops here before any network work, and the warning names the
            // settings file to edit.
            if (string.IsNullOrWhiteSpace(_viewModel.UpdateFeedUrl))
            {
                await LogAndScrollLogListToEnd(LogEventLevel.Warning, $"No update feed address is set ({nameof(MainWindowViewModel.UpdateFeedUrl)} in {GetCurrentSettingsFilePath()}).");
                return;
            }
            UpdateManager updateManager = new(new SimpleWebSource(_viewModel.UpdateFeedUrl));
            if (!updateManager.IsInstalled)
            {
                await LogAndScrollLogListToEnd(LogEventLevel.Warning, "This copy was not installed through Velopack, so it cannot update itself.");
                return;
            }
            // A null result means there is no newer release to install.
            var update = await updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                await LogAndScrollLogListToEnd(LogEventLevel.Information, "The program is up to date.");
                return;
            }
            await updateManager.DownloadUpdatesAsync(update);
            // Logged before ApplyUpdatesAndRestart because that call restarts the program.
            await LogAndScrollLogListToEnd(LogEventLevel.Information, $"Restarting into version {update.TargetFullRelease.Version}.");
            updateManager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Updating failed: {ex.Message}");
        }
    }

    /// <summary>Opens the configuration window for the selected module.</summary>
    private async void ConfigurationButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            ConfigurationManagementViewModel configuration = new(NewCrmRepository(), Helpers.EnsureNotNull(_viewModel.SelectedModule, "module"));
            // Loading finishes before the dialog opens, and awaiting ShowDialog resumes this
            // handler only after the window closes.
            await configuration.LoadAsync();
            await new ConfigurationWindow { DataContext = configuration }.ShowDialog(this);
        }
        catch (Exception ex)
        {
            await LogAndScrollLogListToEnd(LogEventLevel.Error, $"Opening the module's field labels failed: {ex.Message}");
        }
    }
}
