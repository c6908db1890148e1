namespace Solvira.Device.Platform.Internal
{
    using System.Collections.Generic;
    using UnityEngine;
    using Solvira.PatientManager.Settings;

    /// <summary>
    /// Chooses one force-plate device from a serialized list using the device settings, and gives
    /// its centre of pressure and weights to the scene.
    /// </summary>
    public class StaticVR_Manager : PersistentSingleton<StaticVR_Manager>
    {
        #region Interface members
        /// <summary>
        /// Control if the manager try to communicate with the force plates.
        /// </summary>
        public Usage usage = Usage.Needed;

        /// <summary>
        /// All force-plate devices, in ForcePlateDevice's order.
        /// </summary>
        public List<StaticVR.ForcePlateDevice_Base> forcePlateDevices = new List<StaticVR.ForcePlateDevice_Base>();

        /// <summary>
        /// A plate loaded with less than this reads as empty.
        /// </summary>
        [SerializeField]
        public float minimalWeight = 5f;

        /// <summary>
        /// Age in seconds at which a centre of pressure stops counting in flexible mode.
        /// </summary>
        [SerializeField]
        public float flexibleModeSmoothnessDuration = 0.5f;
        #endregion

        [Header("Debug")]
        public bool verbose = true;
        private bool _shutdownInProgress = false;

        public static bool Verbose
        {
            get
            {
                if (Instance == null)
                    return false;
                else
                    return Instance.verbose;
            }
        }

        public static StaticVR.ForcePlateDevice_Base CurrentForcePlateDevice
        {
            get
            {
                if (Instance == null || DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.NONE)
                    return null;

                // The enum value is used as a list index, so the list order must match
                // ForcePlateDevice.
                return Instance.forcePlateDevices[(int)DeviceSettings.GetForcePlateDevice()];
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (DuplicatedSingleton)
                return;

            if (CurrentForcePlateDevice != null)
            {
                Application.wantsToQuit += CurrentForcePlateDevice.WantsToQuit;
                CurrentForcePlateDevice.Initialize();
            }
        }

        private void Update()
        {
            if (CurrentForcePlateDevice)
                CurrentForcePlateDevice.Update();
        }

        /// <summary>
        /// Try to search for the plates and initiate communication. This function does nothing if communication is already in progress.
        /// </summary>
        internal static void Activate()
        {
            Utility.GameConsole.Log("[StaticVR] Activation", "", Verbose);
            if (CurrentForcePlateDevice != null && (CurrentForcePlateDevice.GetState() == State.Disconnected || CurrentForcePlateDevice.GetState() == State.Disabled))
                CurrentForcePlateDevice.Activate();
        }

        internal static State GetState()
        {
            if (CurrentForcePlateDevice == null)
                return State.Disabled;
            return CurrentForcePlateDevice.GetState();
        }

        public static bool IsFound()
        {
            return IsReady() || GetState() == State.Initialization || GetState() == State.ConnectionLost || GetState() == State.EmergencyStop || GetState() == State.Closing;
        }

        public static bool IsReady()
        {
            return GetState() == State.Running;
        }

        internal static bool IsShutdownInProgress()
        {
            return Instance._shutdownInProgress;
        }

        public static Vector2 GetFlexibleModeCoP()
        {
            return CurrentForcePlateDevice?.GetFlexibleModeCoP() ?? Vector2.zero;
        }

        public static Vector2 ClampCoP(Vector2 cop)
        {
            return new Vector2(Mathf.Clamp(cop.x, -1, 1), Mathf.Clamp(cop.y, -1, 1));
        }

        private void OnApplicationQuit()
        {
            _shutdownInProgress = true;
            if (CurrentForcePlateDevice != null)
                CurrentForcePlateDevice.CloseDevice();
        }
    }
}
