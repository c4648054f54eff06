namespace Daltemex.Core.Engine;

/// <summary>
/// What the engine is currently doing.
/// </summary>
public enum CoachPhase
{
    /// <summary>
    /// Values are implicit from 0, so each numbered comment is one above the integer value.
    /// </summary>
    Idle,          // 1. no input field
    Inactive,      // 2. protected input / monitoring off / blocked app
    Waiting,       // 3. typing, debounce not elapsed
    Thinking,      // 4. request sent, no actionable result yet
    Result,        // 5. correction or translation present
    Error,         // 6. network / server / timeout / unclear
    RateLimited,   // 7.
    ManualOnly,    // 8. protected typing, suggestions off
    Recording,     // 9. push-to-talk audio capture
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
