namespace Daltemex.Core.AI;

/// <summary>
/// Why an AI request failed. Every value maps to its own message.
/// </summary>
public enum AiErrorKind
{
    /// <summary>
    /// Zero, so a default AiErrorKind reads as None.
    /// </summary>
    None = 0,
    Unauthorized,     // 401
    RateLimited,      // 429 — please wait
    /// <summary>
    /// Also reached from the body codes forbidden, quota_exceeded and limit_reached, whatever the
    /// status.
    /// </summary>
    Blocked,          // 403 — limits reached
    Busy,             // 503
    BadRequest,
    TooLarge,         // payload too large
    Unclear,          // nothing coachable said
    ServerError,
    Network,
    Timeout,
    InvalidResponse,
}

/// <summary>
/// The shared classification vocabulary: translated, corrected, correct.
/// </summary>
public static class CoachStatus
{
    public const string Translated = "translated";
    public const string Corrected = "corrected";
    /// <summary>
    /// The server says "unchanged"; ParseResult maps that to this value.
    /// </summary>
    public const string Correct = "correct";
}

/// <summary>
/// The host's contract with the server. The app never talks to an AI provider
/// directly.
/// </summary>
public interface IAiClient
{
    /// <summary>
    /// <paramref name="request"/> carries the text plus the language settings it
    /// was asked under.
    /// </summary>
    Task<AiOutcome> GetSuggestionAsync(CoachRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Sends finished speech audio as WAV to <c>/v1/correct/speech</c>. The heard
    /// transcript comes back in <see cref="CoachResult.Transcript"/>.
    /// </summary>
    Task<AiOutcome> GetSpeechSuggestionAsync(SpeechRequest request, CancellationToken cancellationToken);
}
