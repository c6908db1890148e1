namespace Solvira.Device.Platform
{
    using Solvira.Device.Platform.Internal;

    /// <summary>
    /// Entry point of the scene for the motion platform, beside MotionVRPlus.
    /// </summary>
    public static class MotionVR
    {
        /// <summary>
        /// Send the wanted pitch, roll and heave, each between -1 and 1.
        /// </summary>
        public static void SendModifiers(LogicalModifiers modifiers)
        {
            MotionVR_Manager.SendModifiers(modifiers);
        }
    }
}
