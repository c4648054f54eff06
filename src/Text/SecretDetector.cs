using System.Text.RegularExpressions;

namespace Daltemex.Core.Text;

/// <summary>
/// Spots text that carries a key or token, so that it is never sent to the server.
/// </summary>
public static class SecretDetector
{
    private static readonly Regex KnownSecret = new(
        @"-----BEGIN [A-Z ]*PRIVATE KEY-----" +
        @"|\bsk-[A-Za-z0-9_-]{16,}" +
        @"|\bAKIA[0-9A-Z]{16}\b" +
        @"|\bgh[pousr]_[A-Za-z0-9]{20,}" +
        @"|\bxox[abpors]-[A-Za-z0-9-]{10,}" +
        @"|\bAIza[0-9A-Za-z_-]{30,}" +
        @"|\beyJ[A-Za-z0-9_-]{8,}\.eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}",
        RegexOptions.CultureInvariant);

    /// <summary>An unbroken run long enough to be a key rather than a word.</summary>
    private static readonly Regex LongRun = new(@"[A-Za-z0-9]{32,}", RegexOptions.CultureInvariant);

    public static bool ContainsSecret(string text) =>
        KnownSecret.IsMatch(text)
        || LongRun.Matches(text).Any(m => m.Value.Any(char.IsDigit) && m.Value.Any(char.IsLetter));
}
