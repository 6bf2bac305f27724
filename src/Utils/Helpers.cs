/*
 * Builds paths to the app's data and log folders under the user's application-data folder. Also
 * offers a null guard that throws ArgumentNullException with the given name and tells the compiler
 * the value is non-null afterwards.
 */
using System.Diagnostics.CodeAnalysis;

namespace CrmCsvImporterAvalonia.Utils;

public static class Helpers
{
    /// <summary>The app's own folder: settings.json and logs/.</summary>
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrmCsvImporter");

    public static string LogFolder => Path.Combine(AppDataFolder, "logs");

    public static T EnsureNotNull<T>([NotNull] T? value, string name) =>
        value ?? throw new ArgumentNullException(name);
}
