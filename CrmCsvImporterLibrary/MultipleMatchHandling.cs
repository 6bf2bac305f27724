namespace CrmCsvImporterLibrary;

/// <summary>
/// What to take when a regex, a relation lookup or an update filter finds several results.
/// </summary>
public enum MultipleMatchHandling
{
    None,
    First,
    All
}

public static class MultipleMatchHandlingExtensions
{
    /// <summary>The choice of a none/first/all radio group; none when neither other is checked.</summary>
    public static MultipleMatchHandling FromChoices(bool firstChecked, bool allChecked) =>
        allChecked ? MultipleMatchHandling.All : firstChecked ? MultipleMatchHandling.First : MultipleMatchHandling.None;

    /// <summary>Zero or one result is kept as it is; several are reduced by the choice.</summary>
    public static IReadOnlyList<T> Choose<T>(this MultipleMatchHandling handling, IReadOnlyList<T> found) =>
        found.Count <= 1 || handling == MultipleMatchHandling.All ? found
        : handling == MultipleMatchHandling.First ? [found[0]]
        : [];
}
