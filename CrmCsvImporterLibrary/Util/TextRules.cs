using System.Text.RegularExpressions;

namespace CrmCsvImporterLibrary.Util;

/// <summary>The text rules of a preview column: regex extraction and truncation.</summary>
public static class TextRules
{
    /// <summary>The matches of the pattern, chosen by the handling and joined with ", "; no match gives "".</summary>
    public static string ApplyRegex(string value, string pattern, MultipleMatchHandling onSeveralMatches) =>
        string.Join(", ", onSeveralMatches.Choose(Regex.Matches(value, pattern).Select(m => m.Value).ToList()));

    public static string Truncate(string value, int? maxLength) =>
        maxLength is int max && value.Length > max ? value[..max] : value;
}
