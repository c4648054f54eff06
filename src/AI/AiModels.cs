/*
 * Defines the immutable values passed into and out of one coaching round-trip: a request built
 * from recorded WAV bytes and user settings, a result holding suggested text with per-change
 * reasons, and an outcome that wraps either that result or an error kind plus timing. AiOutcome is
 * normally built through Ok or Fail.
 */
using Daltemex.Core.Settings;
using Daltemex.Core.Text;

namespace Daltemex.Core.AI;

/// <summary>The immutable input to a coaching pass.</summary>
public sealed record SpeechRequest(
    byte[] Wav,
    TimeSpan Duration,
    WritingTone Tone,
    string ExplanationLanguage = "English",
    string PracticeLanguage = "English")
{
    /// <summary>
    /// Reads tone and both language choices from the settings once, when the request is built.
    /// </summary>
    public static SpeechRequest From(byte[] wav, TimeSpan duration, AppSettings s) =>
        new(wav, duration, s.Tone, s.ExplanationLanguage, s.PracticeLanguage);
}

/// <summary>A single original → corrected pair.</summary>
public sealed record CoachChange(string From, string To, string Reason);

/// <summary>The useful coaching result.</summary>
public sealed record CoachResult(
    DetectedLanguage DetectedLanguage,
    string Status,
    string Suggestion,
    string Explanation,
    IReadOnlyList<CoachChange> Changes,
    string? Transcript = null);

/// <summary>Everything one coaching round-trip resolves to.</summary>
public sealed record AiOutcome
{
    public CoachResult? Result { get; init; }
    public AiErrorKind Error { get; init; }
    public string? ErrorMessage { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public TimeSpan Latency { get; init; }
    public string? Model { get; init; }

    /// <summary>
    /// Both checks are needed because init properties allow an outcome carrying a Result and an
    /// error kind at once.
    /// </summary>
    public bool IsSuccess => Result is not null && Error == AiErrorKind.None;

    /// <summary>
    /// Leaves ErrorMessage and RetryAfter null and Error at its default value.
    /// </summary>
    public static AiOutcome Ok(CoachResult r, TimeSpan latency, string? model = null)
        => new() { Result = r, Latency = latency, Model = model };

    /// <summary>
    /// Result stays null here, so IsSuccess is false for every Fail outcome whatever its kind.
    /// </summary>
    public static AiOutcome Fail(AiErrorKind kind, string message,
        TimeSpan latency = default, TimeSpan? retryAfter = null)
        => new() { Error = kind, ErrorMessage = message, Latency = latency, RetryAfter = retryAfter };
}

/// <summary>Result of testing an arbitrary connection without changing saved settings.</summary>
public sealed record ConnectionCheckResult(bool Ok, string Message);
