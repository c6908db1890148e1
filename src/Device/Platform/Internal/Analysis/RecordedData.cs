/*
 * Holds one frame's sample as plain serializable fields: the date, each device's readiness and
 * values, and the camera's local pose. The constructor builds a new LogicalModifiers from the
 * given one, or from zeros when it is null. EqualsApproximatly ignores the date and compares
 * readiness exactly. It checks the values in three groups, each with its own tolerance, through
 * Approximation.Near.
 */
using System;
using UnityEngine;
using UsefulFunctions;

namespace Solvira.Device.Platform.Internal.Analysis
{
    /// <summary>
    /// One sample of the analysis: the plates, the platform, the surge and the camera.
    /// </summary>
    [Serializable]
    public class RecordedData
    {
        /// <summary>
        /// AnalysisResult measures the duration from these dates.
        /// </summary>
        public DateTime date;
        public bool isStaticVRReady;
        public Vector2 staticVRCoG;
        /// <summary>
        /// Of the two CoG values, AnalysisResult uses only this one, and only while isStaticVRReady
        /// is true.
        /// </summary>
        public Vector2 staticVRRealCoG;
        public bool isMotionVRReady;
        public LogicalModifiers motionVRModifiers;
        public bool isMotionVRPlusReady;
        public float motionVRPlusSurge;
        public Vector3 cameraLocalPosition;
        /// <summary>
        /// Local to the camera's parent. The rotation is compared component by component in
        /// EqualsApproximatly.
        /// </summary>
        public Quaternion cameraLocalRotation;

        public RecordedData(DateTime date,
            bool isStaticVRReady, Vector2 staticVRCoG, Vector2 staticVRRealCoG,
            bool isMotionVRReady, LogicalModifiers motionVRModifiers,
            bool isMotionVRPlusReady, float motionVRPlusSurge,
            Vector3 cameraLocalPosition, Quaternion cameraLocalRotation)
        {
            this.date = date;
            this.isStaticVRReady = isStaticVRReady;
            this.staticVRCoG = staticVRCoG;
            this.staticVRRealCoG = staticVRRealCoG;
            this.isMotionVRReady = isMotionVRReady;
            // Replacing null with zeros lets EqualsApproximatly read Pitch, Roll and Heave without
            // a null check.
            this.motionVRModifiers = new LogicalModifiers(motionVRModifiers ?? new LogicalModifiers(0, 0, 0));
            this.isMotionVRPlusReady = isMotionVRPlusReady;
            this.motionVRPlusSurge = motionVRPlusSurge;
            this.cameraLocalPosition = cameraLocalPosition;
            this.cameraLocalRotation = cameraLocalRotation;
        }

        /// <summary>
        /// The date is left out: two samples match when their devices' readiness is the same and
        /// the plates', the platform's and the camera's values are each within their tolerance.
        /// </summary>
        public bool EqualsApproximatly(RecordedData other, float staticVRTolerance, float motionVRTolerance, float cameraTolerance)
        {
            // A null other never matches. Readiness must be equal, and the surge difference is
            // checked under motionVRTolerance together with the platform's pitch, roll and heave.
            return other != null
                && isStaticVRReady == other.isStaticVRReady
                && isMotionVRReady == other.isMotionVRReady
                && isMotionVRPlusReady == other.isMotionVRPlusReady
                && Approximation.Near(staticVRTolerance,
                    staticVRCoG.x - other.staticVRCoG.x, staticVRCoG.y - other.staticVRCoG.y,
                    staticVRRealCoG.x - other.staticVRRealCoG.x, staticVRRealCoG.y - other.staticVRRealCoG.y)
                && Approximation.Near(motionVRTolerance,
                    motionVRModifiers.Pitch - other.motionVRModifiers.Pitch, motionVRModifiers.Roll - other.motionVRModifiers.Roll,
                    motionVRModifiers.Heave - other.motionVRModifiers.Heave, motionVRPlusSurge - other.motionVRPlusSurge)
                && Approximation.Near(cameraTolerance,
                    cameraLocalPosition.x - other.cameraLocalPosition.x, cameraLocalPosition.y - other.cameraLocalPosition.y,
                    cameraLocalPosition.z - other.cameraLocalPosition.z,
                    cameraLocalRotation.x - other.cameraLocalRotation.x, cameraLocalRotation.y - other.cameraLocalRotation.y,
                    cameraLocalRotation.z - other.cameraLocalRotation.z, cameraLocalRotation.w - other.cameraLocalRotation.w);
        }
    }
}
