/// <summary>
/// Facts about how this session started.
/// </summary>
public static class DorsatorSessionState
{
    /// <summary>
    /// True when a player pose or session from an earlier preview was put back at startup.
    /// Nothing restores one yet, so it stays false; a smoke run requires that.
    /// </summary>
    public static bool HasRestoredSession { get; set; }
}
