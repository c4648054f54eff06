using System.Globalization;
using System.Text;

namespace Daltemex.Core.Text;

/// <summary>
/// A deterministic, case-preserving cleanup, so that one draft always gives one string.
/// </summary>
public static class TextNormalizer
{
    public static string Normalize(string text)
    {
        // NFC first: Vietnamese keyboards may type a vowel and its marks as separate code points.
        var composed = text.Normalize(NormalizationForm.FormC)
            .Replace("\r\n", "\n").Replace('\r', '\n');
        var sb = new StringBuilder(composed.Length);
        foreach (var c in composed)
        {
            if (c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')
                continue; // zero-width characters
            sb.Append(CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator ? ' ' : c);
        }
        return sb.ToString().Trim();
    }
}
