using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CrmCsvImporterAvalonia.Views;
using Serilog.Events;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// Settings files: JSON objects of property name to value, made of a view model's [SaveSetting]
/// properties and, for the app's own settings file, its [SaveSettingGlobal] ones too.
/// </summary>
public class GenerateSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>SAVE SETTINGS TO FILE: the open window's [SaveSetting] values to a file the user picks.</summary>
    public async void GenerateSettingsTemplate()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window })
            return;
        try
        {
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save settings to file",
                DefaultExtension = "json",
                SuggestedFileName = "crm-csv-import-settings.json",
                FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
            });
            if (file?.TryGetLocalPath() is not { } path)
                return;
            await File.WriteAllTextAsync(path, ToJson(window.DataContext!, includeGlobal: false));
            await window.LogAndScrollLogListToEnd(LogEventLevel.Information, $"Settings saved to {path}");
        }
        catch (Exception ex)
        {
            await window.LogAndScrollLogListToEnd(LogEventLevel.Error, $"Saving settings failed: {ex.Message}");
        }
    }

    public static string ToJson(object viewModel, bool includeGlobal) =>
        JsonSerializer.Serialize(SettingProperties(viewModel, includeGlobal).ToDictionary(p => p.Name, p => p.GetValue(viewModel)), JsonOptions);

    /// <summary>Every value is read before any is set, so a broken file changes nothing.</summary>
    public static void Apply(object viewModel, string json, bool includeGlobal)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
            ?? throw new JsonException("The settings file holds no settings.");
        var read = SettingProperties(viewModel, includeGlobal)
            .Where(p => values.ContainsKey(p.Name))
            .Select(p => (Property: p, Value: values[p.Name].Deserialize(p.PropertyType)))
            .ToList();
        foreach (var (property, value) in read)
            property.SetValue(viewModel, value);
    }

    private static IEnumerable<PropertyInfo> SettingProperties(object viewModel, bool includeGlobal) =>
        viewModel.GetType().GetProperties().Where(p =>
            p.IsDefined(typeof(SaveSettingAttribute)) || includeGlobal && p.IsDefined(typeof(SaveSettingGlobalAttribute)));
}
