namespace Sellano.vMonitor
{
    /// <summary>
    /// life cycle of a monitor
    /// </summary>
    public enum MonitorState
    {
        Created,
        Loading,
        LoadFailure,
        Loaded,
        Monitoring,
        ConnectionLost,
        Stopped,
        Removed,
        Idle
    }

    /// <summary>
    /// endpoint status sent in reports
    /// </summary>
    public enum EndpointStatus
    {
        Undertermined,
        LoadedAndIdle,
        InCall
    }
}
