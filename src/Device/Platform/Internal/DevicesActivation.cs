/*
 * Unity component that, in Start, activates each platform manager whose flag is set and whose
 * singleton instance exists, giving the surge manager an initial surge of 0 at speed 0.1.
 */
namespace Solvira.Device.Platform.Internal
{
    using UnityEngine;

    public class DevicesActivation : MonoBehaviour
    {
        public bool activateStaticVROnStart = true;
        public bool activateMotionVROnStart = true;
        public bool activateMotionVRPlusOnStart = true;
        public SurgeData intialSurgeData = new SurgeData(0f, 0.1f);

        void Start()
        {
            // The non-short-circuit & reads Instance even when the flag is false, and a manager
            // without an instance is skipped.
            if (activateStaticVROnStart & StaticVR_Manager.Instance)
            {
                StaticVR_Manager.Activate();
            }
            if (activateMotionVROnStart & MotionVR_Manager.Instance)
            {
                MotionVR_Manager.Activate();
            }
            if (activateMotionVRPlusOnStart & MotionVRPlus_Manager.Instance)
            {
                MotionVRPlus_Manager.Activate(intialSurgeData);
            }
        }
    }
}
