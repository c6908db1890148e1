using System;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    /// <summary>
    /// Corners of one plate, and their unions.
    /// </summary>
    [Flags]
    public enum PlatformWeightFlag
    {
        Nothing = 0,
        FrontLeft = 1,
        FrontRight = 2,
        RearLeft = 4,
        RearRight = 8,
        Front = FrontLeft | FrontRight,
        Rear = RearLeft | RearRight,
        Left = FrontLeft | RearLeft,
        Right = FrontRight | RearRight,
        Total = Front | Rear
    }

    /// <summary>
    /// Sides of the pair of plates; any other value reads the total.
    /// </summary>
    public enum WeightFlag
    {
        Front,
        Right,
        Rear,
        Left
    }

    /// <summary>
    /// One-byte commands understood by the plates.
    /// </summary>
    public enum StaticVRByteCode : byte
    {
        GET_NAME = 0x4E,
        START_DATAFLOW = 0x53,
        STOP_DATAFLOW = 0x50,
        SET_FREQUENCY_75HZ = 0x46,
        START_SOLVIRA_PROTOCOL = 0x56
    }
}
