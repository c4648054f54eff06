namespace Daltemex.Core.Speech;

/// <summary>
/// WaitingForSpeech is 0, the default. NoSpeech and MaxLength differ only in whether speech ever
/// started.
/// </summary>
public enum SpeechDetectorState
{
    /// <summary>Listening for the first sustained speech — short pauses are forgiven.</summary>
    WaitingForSpeech,
    /// <summary>The person is speaking.</summary>
    Speaking,
    /// <summary>One sentence was spoken. Its trailing silence is not part of it.</summary>
    Finished,
    /// <summary>The limit passed without speech ever starting.</summary>
    NoSpeech,
    /// <summary>The recording limit ended the session.</summary>
    MaxLength,
}
