namespace Daltemex.Core.Engine;

/// <summary>
/// What the engine is currently doing.
/// </summary>
public enum CoachPhase
{
    Idle,          // no input field
    Inactive,      // protected input / monitoring off / blocked app
    Waiting,       // typing, debounce not elapsed
    Thinking,      // request sent, no actionable result yet
    Result,        // correction or translation present
    Error,         // network / server / timeout / unclear
    RateLimited,
    ManualOnly,    // protected typing, suggestions off
    Recording,     // push-to-talk audio capture
}

public enum CoachMode
{
    /// <summary>
    /// Zero, the default value.
    /// </summary>
    None,
    Translation,
    Grammar,
    Auto,
    /// <summary>Push-to-talk.</summary>
    Speaking,
}
