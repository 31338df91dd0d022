using System.Text.RegularExpressions;

namespace MelreNo.Service.Helpers;

public static class WildcardHelper
{
    /// <summary>
    /// Checks whether <paramref name="fileName"/> matches the specified wildcard pattern.
    /// Supported placeholders: <c>*</c> (any number of characters) and <c>?</c> (exactly one character).
    /// All other characters are matched literally, including dots.
    /// The check is case-insensitive.
    /// </summary>
    /// <param name="fileName">Filename to check.</param>
    /// <param name="pattern">Wildcard pattern, for example <c>*.csv</c> or <c>report_??.pdf</c>.</param>
    public static bool IsMatch(string fileName, string pattern)
    {
        // Escaping comes first so that only the escaped * and ? become regex wildcards. For
        // example, "*.csv" becomes "^.*\.csv$", and the anchors force a whole-name match.
        var regexPattern = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        return Regex.IsMatch(fileName, regexPattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A name counts as a pattern as soon as it contains * or ?.
    /// </summary>
    public static bool IsPattern(string fileName) =>
        fileName.Contains('*') || fileName.Contains('?');
}
