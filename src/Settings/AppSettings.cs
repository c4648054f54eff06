using System.Text.Json.Serialization;
using Daltemex.Core.AI;

namespace Daltemex.Core.Settings;

/// <summary>
/// Each value is one bit, so combinations OR together; for example, Ctrl | Shift is 6.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1 << 0,
    Ctrl = 1 << 1,
    Shift = 1 << 2,
    Win = 1 << 3,
}

/// <summary>
/// The writing tone the assistant corrects toward.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WritingTone>))]
public enum WritingTone
{
    /// <summary>Clear and friendly.</summary>
    Natural,
    /// <summary>Polished, for work and email.</summary>
    Professional,
}

/// <summary>
/// The settings the engine and the API client read. Plain properties, so the shell can save and
/// load them with System.Text.Json.
/// </summary>
public sealed class AppSettings
{
    public WritingTone Tone { get; set; } = WritingTone.Natural;
    public string ExplanationLanguage { get; set; } = "English";
    public string PracticeLanguage { get; set; } = "English";
    public string ServerUrl { get; set; } = DaltemexApiClient.DefaultBaseUrl;
    public string InstallId { get; set; } = Guid.NewGuid().ToString();
    public int RequestTimeoutSeconds { get; set; } = 15;
    public int MinRequestIntervalMs { get; set; } = 1500;
    public int DebounceMs { get; set; } = 800;
    /// <summary>In step with <see cref="DaltemexApiClient.MaxTextChars"/>.</summary>
    public int MaxContextChars { get; set; } = DaltemexApiClient.MaxTextChars;
    public bool AutoProcess { get; set; } = true;
}
