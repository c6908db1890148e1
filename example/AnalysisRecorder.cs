using UnityEngine;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Platform.Internal.StaticVR;

namespace Example
{
    /// <summary>
    /// The game's part that records the analysis: a sample each frame while the UI shows the
    /// analysis block, from the devices and the tracked camera.
    /// </summary>
    public class AnalysisRecorder : MonoBehaviour
    {
        public GameObject analysisBlock;
        public Transform trackedCamera;
        public AnalysisRecord record = new AnalysisRecord();

        private void Update()
        {
            if (!analysisBlock.activeSelf)
                return;

            ForcePlateDevice_Base plates = StaticVR_Manager.CurrentForcePlateDevice;
            Vector2 cog = plates != null ? plates.GetCoP() : Vector2.zero;
            record.Record(
                StaticVR_Manager.IsReady(), cog, plates != null ? plates.RealCoP(cog) : Vector2.zero,
                MotionVR_Manager.IsReady(), MotionVR_Manager.GetSentModifiers(),
                MotionVRPlus_Manager.IsReady(), MotionVRPlus.GetData().Surge,
                trackedCamera.localPosition, trackedCamera.localRotation);
        }
    }
}
