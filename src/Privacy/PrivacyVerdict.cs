namespace Daltemex.Core.Privacy;

public enum PrivacyVerdict
{
    /// <summary>
    /// Allowed is 0, so default(PrivacyVerdict) reads as Allowed.
    /// </summary>
    Allowed,
    OwnUi,
    MonitoringOff,
    AppNotAllowed,
    Protected,
    NotEditable,
    Unsupported,
}

/// <summary>The shared policy's decision on a field: its verdict and a human-readable reason.</summary>
public readonly record struct PrivacyDecision(PrivacyVerdict Verdict, string Reason);
