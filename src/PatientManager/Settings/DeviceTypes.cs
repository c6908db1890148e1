namespace Solvira.PatientManager.Settings
{
    /// <summary>
    /// The devices a room can use. Each value indexes its manager's device list, and
    /// devices.settings stores the lowercase names.
    /// </summary>
    public enum SteeringWheelDevice { THRUSTMASTER_T150 }

    public enum ForcePlateDevice { NONE, KFORCE_PLATES, MOTIONVR_PLATES, AMTI }

    public enum DynamicPlatformDevice { NONE, MOTIONVR, MOTIONVRPLUS, MOTIONSYSTEM }
}
