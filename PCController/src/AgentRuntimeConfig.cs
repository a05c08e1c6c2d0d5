namespace PCController;

/// <summary>Runtime flags shared across the agent.</summary>
public static class AgentRuntimeConfig
{
    private static readonly object _lock = new();
    /// <summary>
    /// Defaults to linked; the lock keeps reads and writes consistent across threads.
    /// </summary>
    private static bool _tableLinked = true;

    /// <summary>
    /// True when this agent is linked to a table (default).
    /// </summary>
    public static bool TableLinked
    {
        get { lock (_lock) { return _tableLinked; } }
        set { lock (_lock) { _tableLinked = value; } }
    }
}
