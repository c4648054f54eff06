using System.Text.Json.Serialization;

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
