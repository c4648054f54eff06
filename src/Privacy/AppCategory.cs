namespace Daltemex.Core.Privacy;

/// <summary>
/// The class per app family.
/// </summary>
public enum AppCategory
{
    /// <summary>Browsers.</summary>
    Browsers,
    /// <summary>Personal chat.</summary>
    Chat,
    /// <summary>Email clients.</summary>
    Email,
    /// <summary>Documents and word processors.</summary>
    Documents,
    /// <summary>
    /// Browsers is 0, so a default AppCategory is Browsers, not Other.
    /// </summary>
    Other,
}
