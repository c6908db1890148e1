namespace Solvira.Device.Platform
{
    using Solvira;
    using Solvira.Device.Platform.Internal;
    using UnityEngine;

    /// <summary>
    ///  MotionVR Manager to lead all Dynamic Platforms
    /// </summary>
    public static class MotionVRPlus
    {
        /// <summary>
        /// Struct which contains a unitless value between <see langword="0"/> and <see langword="1"/> determining the amount of surge.
        /// </summary>
        public struct RealSurgeData
        {
            public float Surge;
            public float Speed;
        }

        /// <summary>
        /// Return the to current surge position.
        /// The value returned in a float between <see langword="0"/> and <see langword="1"/>.
        /// </summary>
        /// <returns></returns>
        public static SurgeData GetData()
        {
            return MotionVRPlus_Manager.GetSentData();
        }

        /// <summary>
        /// Converts the normalized surge and speed returned by GetData into device units, so it
        /// needs a current surge device to be set.
        /// </summary>
        public static RealSurgeData GetRealData()
        {
            // Reads the last sent data and converts it with the current surge device, so the real
            // values follow that device's own units and conversion.
            var data = GetData();

            return new RealSurgeData()
            {
                Surge = MotionVRPlus_Manager.CurrentSurgeDevice.ConvertToRealPosition(data.Surge),
                Speed = MotionVRPlus_Manager.CurrentSurgeDevice.ConvertToRealSpeed(data.Speed)
            };

        }

        /// <summary>
        /// Forwards the position unchanged; any conversion from real units happens inside the
        /// manager.
        /// </summary>
        public static void SendRealSurgePosition(float position)
        {
            MotionVRPlus_Manager.SendRealSurgePosition(position);
        }

        public static void SendRealSurgePositionAndSpeed(float position, float speed)
        {
            MotionVRPlus_Manager.SendRealSurgePositionAndSpeed(position, speed);
        }

        public static void SendRealSurgeSpeed(float speed)
        {
            MotionVRPlus_Manager.SendRealSurgeSpeed(speed);
        }

        /// <summary>
        /// Send the wanted surge position.
        /// The value must be a float between <see langword="0"/> and <see langword="1"/>.
        /// </summary>
        /// <param name="surge"></param>
        public static void SendSurge(float surge)
        {
            // Passes only a position; the manager decides which speed goes with it.
            MotionVRPlus_Manager.SendSurgeData(surge);
        }

        public static void SendSpeed(float speed)
        {
            MotionVRPlus_Manager.SendSurgeSpeed(speed);
        }

        /// <summary>
        /// The whole SurgeData is forwarded, so its 0 to 1 clamping has already been applied to
        /// both fields.
        /// </summary>
        public static void SendData(SurgeData data)
        {
            MotionVRPlus_Manager.SendSurgeData(data);
        }

        /// <summary>
        /// Stopping is left entirely to the manager; this wrapper adds no state of its own.
        /// </summary>
        public static void StopMoving()
        {
            MotionVRPlus_Manager.StopMoving();
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        public static bool IsFound()
        {
            return MotionVRPlus_Manager.IsFound();
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        public static bool IsReady()
        {
            return MotionVRPlus_Manager.IsReady();
        }
    }
}
