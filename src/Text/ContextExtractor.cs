namespace Daltemex.Core.Text;

/// <summary>
/// Picks the part of a normalized draft that is coached, and says whether it is worth coaching.
/// </summary>
public static class ContextExtractor
{
    /// <summary>
    /// The text itself when it fits; else its tail of at most <paramref name="maxChars"/>, which
    /// is what was written last, starting at a word boundary.
    /// </summary>
    public static string Extract(string normalized, int maxChars)
    {
        if (normalized.Length <= maxChars) return normalized;
        int start = normalized.Length - maxChars;
        // Cut inside a word: skip to the next white space, unless the tail is one unbroken word.
        if (!char.IsWhiteSpace(normalized[start - 1]))
        {
            int space = normalized.AsSpan(start).IndexOfAny(' ', '\n', '\t');
            if (space >= 0) start += space;
        }
        return normalized[start..].TrimStart();
    }

    /// <summary>False for text with too few letters to coach: empty, only digits, punctuation
    /// or symbols, or a lone letter.</summary>
    public static bool IsWorthProcessing(string text) => text.Count(char.IsLetter) >= 2;
}
