namespace Solvira.Device.Platform
{
    using System;
    using UnityEngine;
    using Solvira.Device.Platform.Internal.MotionVR;

    /// <summary>
    /// Describe the postition and orientation of the Motion platform with Modifiers.
    /// <para>Value are limited between -1 to 1.</para>
    /// </summary>
    [Serializable]
    public class LogicalModifiers
    {
        [SerializeField, Range(-1, 1)] private float _pitch;
        [SerializeField, Range(-1, 1)] private float _roll;
        [SerializeField, Range(-1, 1)] private float _heave;

        /// <summary>
        /// Clamping on both get and set keeps values in range even when the serialized field was
        /// edited outside the Range attribute.
        /// </summary>
        public float Pitch { get { return Mathf.Clamp(_pitch, -1, 1); } set { _pitch = Mathf.Clamp(value, -1, 1); } }

        public float Roll { get { return Mathf.Clamp(_roll, -1, 1); } set { _roll = Mathf.Clamp(value, -1, 1); } }

        public float Heave { get { return Mathf.Clamp(_heave, -1, 1); } set { _heave = Mathf.Clamp(value, -1, 1); } }



        public LogicalModifiers(float pitch, float roll, float heave)
        {
            Pitch = pitch;
            Roll = roll;
            Heave = heave;
        }

        public LogicalModifiers(LogicalModifiers other)
        {
            this.Pitch = other.Pitch;
            this.Roll = other.Roll;
            this.Heave = other.Heave;
        }

        /// <summary>
        /// Returns degrees in the range -180 to 180, measured around axis, with the sign taken from
        /// the side of axis the cross product falls on.
        /// </summary>
        private static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            // project from and to onto the normal plane
            Vector3 projectedFrom = ProjectPointOnPlane(Vector3.zero, axis, from);
            Vector3 projectedTo = ProjectPointOnPlane(Vector3.zero, axis, to);

            // get cross product
            Vector3 cross = Vector3.Cross(projectedFrom, projectedTo);
            // Parallel or zero-length projections have no defined rotation, so they count as no
            // angle instead of giving a random sign.
            if (cross == Vector3.zero)
            {
                return 0;
            }

            float unsignedAngle = Vector3.Angle(projectedFrom, projectedTo);

            // get angle
            if (Vector3.Angle(cross, axis) > 90f)
            {
                return -unsignedAngle;
            }
            else
            {
                return unsignedAngle;
            }
        }

        /// <summary>
        /// Subtracts the component of point along the unit normal, leaving the point in the plane
        /// through plane_origin.
        /// </summary>
        private static Vector3 ProjectPointOnPlane(Vector3 plane_origin, Vector3 plane_normal, Vector3 point)
        {
            // Normalizing here lets callers pass an axis of any length.
            Vector3 normalized = plane_normal.normalized;
            float distance = Vector3.Dot(point - plane_origin, normalized);
            return point - distance * normalized;
        }

        /// <summary>
        /// Linearly interpolates between two MotionVR LogicalModifiers struct.
        /// </summary>
        /// <param name="a">Start value, returned when t = 0.</param>
        /// <param name="b">End value, returned when t = 1.</param>
        /// <param name="t">Value used t interpolate. It will be clamped between the range [0,1].</param>
        public static LogicalModifiers Lerp(LogicalModifiers a, LogicalModifiers b, float t)
        {
            // Mathf.Lerp clamps t, and the constructor clamps the results again to -1..1.
            return new LogicalModifiers(
                Mathf.Lerp(a.Pitch, b.Pitch, t),
                Mathf.Lerp(a.Roll, b.Roll, t),
                Mathf.Lerp(a.Heave, b.Heave, t)
                );
        }


        /// <summary>
        /// Convert a MotionVR_LogicalModifiers to a Vector2 (ignore the heave value)
        /// </summary>
        /// <returns></returns>
        public Vector2 ToVector2()
        {
            // Reads the raw fields and not the clamped properties, so a serialized value outside
            // -1..1 passes through unclamped.
            return new Vector2(_pitch, _roll);
        }

        /// <summary>
        /// Convert a MotionVR_LogicalModifiers to a Vector3
        /// </summary>
        /// <returns></returns>
        public Vector3 ToVector3()
        {
            return new Vector3(_pitch, _roll, _heave);
        }

        /// <summary>
        /// Convert a local object in a MotionVR_LogicalModifiers
        /// </summary>
        /// <param name="localObject"></param>
        /// <returns></returns>
        public static LogicalModifiers FromTransfroms(Transform localObject, Transform baseTransform, DynamicPlatformDevice_Base device)
        {
            // Each axis is scaled by half its full amplitude, so an angle of MaxPitchAmplitude / 2
            // maps to 1 and anything beyond is clamped. Example: with a 20 degree amplitude, a 5
            // degree pitch gives 0.5.
            LogicalModifiers result = new LogicalModifiers(0, 0, 0);

            // These are the forward and right vectors flattened onto the horizontal plane; the
            // signed angle from each real vector to its flat one is the tilt around the other
            // axis.
            var offsetVectZ = new Vector3(localObject.forward.x, 0, localObject.forward.z).normalized;
            var offsetVectX = new Vector3(localObject.right.x, 0, localObject.right.z).normalized;

            // The sign is flipped so that pitch has the opposite sign to the angle measured around
            // the right axis.
            result.Pitch = -(SignedAngle(localObject.forward, offsetVectZ, localObject.right) / (device.MaxPitchAmplitude / 2));
            result.Roll = (SignedAngle(localObject.right, offsetVectX, localObject.forward) / (device.MaxRollAmplitude / 2));
            // Heave is the height difference from the base, so a localObject level with the base
            // gives 0.
            result.Heave = (localObject.position.y - baseTransform.position.y) / (device.MaxHeaveAmplitude / 2);

            return result;
        }

        public override string ToString()
        {
            return "MotionVR_LogicalModifiers { " + "Pitch : " + _pitch + ", Roll : " + _roll + ", Heave : " + _heave + " }";
        }
    }
}
