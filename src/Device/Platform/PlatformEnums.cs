namespace Solvira.Device.Platform
{
    /// <summary>
    /// Connection state of a device; a stopped state machine reports Disabled.
    /// </summary>
    public enum State
    {
        Disabled = 0,
        Disconnected = 1,
        Initialization = 2,
        Running = 3,
        ConnectionLost = 4,
        EmergencyStop = 5,
        Closing = 6
    }

    /// <summary>
    /// IDs of the motion platform states, read back as State.
    /// </summary>
    public enum PlatformState
    {
        MotionVR_Research = State.Disconnected,
        MotionVR_Initialization = State.Initialization,
        MotionVR_Ready = State.Running,
        MotionVR_Lost = State.ConnectionLost,
        MotionVR_Emergency = State.EmergencyStop,
        MotionVR_Closure = State.Closing
    }

    public enum PlatformErrorCode
    {
        Research = 1,
        BadExit = 2
    }

    public enum Usage
    {
        Ignore,
        Optionnal,
        Needed
    }
}
