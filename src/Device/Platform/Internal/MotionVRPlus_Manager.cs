namespace Solvira.Device.Platform.Internal
{
    using UnityEngine;
    using Solvira.Device.Platform.Internal.MotionVRPlus;

    /// <summary>
    /// Keeps the surge wanted by the scene and the last surge sent, for the surge device that runs
    /// its own thread.
    /// </summary>
    public class MotionVRPlus_Manager : PersistentSingleton<MotionVRPlus_Manager>
    {
        #region Interface members
        /// <summary>
        /// Control if the manager try to communicate with the surge actuator.
        /// </summary>
        public Usage usage = Usage.Needed;

        /// <summary>
        /// The surge device of the scene.
        /// </summary>
        public DynamicSurgeDevice_MotionVRPlus surgeDevice;
        #endregion

        [Header("Debug")]
        public bool verbose = true;
        private bool _shutdownInProgress = false;
        private bool _movementCanceled = false;
        private SurgeData _initialData = new SurgeData(0f, 0.1f);
        private SurgeData _wantedData = new SurgeData(0f, 0.1f);
        private SurgeData _sentData = null;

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

        public static DynamicSurgeDevice_MotionVRPlus CurrentSurgeDevice
        {
            get
            {
                if (Instance == null)
                    return null;
                return Instance.surgeDevice;
            }
        }

        /// <summary>
        /// Set by StopMoving and cleared by the next send.
        /// </summary>
        public static bool MovementCanceled
        {
            get => Instance ? Instance._movementCanceled : false;
        }

        protected override void Awake()
        {
            base.Awake();
            if (DuplicatedSingleton)
                return;

            if (CurrentSurgeDevice != null)
            {
                Application.wantsToQuit += CurrentSurgeDevice.WantsToQuit;
                CurrentSurgeDevice.Initialize();
            }
        }

        /// <summary>
        /// Keeps the initial data and starts the device. This function does nothing if the device's thread already runs.
        /// </summary>
        internal static void Activate(SurgeData initialData)
        {
            Utility.GameConsole.Log("[MotionVR+] Activation", "", Verbose);
            Instance._initialData = new SurgeData(initialData);
            Instance._wantedData = new SurgeData(initialData);
            if (CurrentSurgeDevice != null)
                CurrentSurgeDevice.Activate();
        }

        internal static SurgeData GetInitialData()
        {
            return Instance._initialData;
        }

        /// <summary>
        /// The surge and speed wanted by the scene.
        /// </summary>
        internal static SurgeData GetDataToSend()
        {
            return Instance._wantedData;
        }

        /// <summary>
        /// Changes the position and keeps the wanted speed.
        /// </summary>
        public static void SendSurgeData(float surge)
        {
            SendSurgeData(new SurgeData(surge, Instance._wantedData.Speed));
        }

        public static void SendSurgeData(SurgeData data)
        {
            Instance._wantedData = new SurgeData(data);
            Instance._movementCanceled = false;
        }

        public static void SendSurgeSpeed(float speed)
        {
            SendSurgeData(new SurgeData(Instance._wantedData.Surge, speed));
        }

        public static void SendRealSurgePosition(float position)
        {
            SendSurgeData(CurrentSurgeDevice.ConvertFromRealPosition(position));
        }

        public static void SendRealSurgeSpeed(float speed)
        {
            SendSurgeSpeed(CurrentSurgeDevice.ConvertFromRealSpeed(speed));
        }

        public static void SendRealSurgePositionAndSpeed(float position, float speed)
        {
            SendSurgeData(new SurgeData(CurrentSurgeDevice.ConvertFromRealPosition(position), CurrentSurgeDevice.ConvertFromRealSpeed(speed)));
        }

        public static void StopMoving()
        {
            Instance._movementCanceled = true;
        }

        internal static void SetSentData(SurgeData data)
        {
            Instance._sentData = new SurgeData(data);
        }

        /// <summary>
        /// The last surge sent to the actuator; zero before the first one.
        /// </summary>
        internal static SurgeData GetSentData()
        {
            if (!Instance || Instance._sentData == null)
                return new SurgeData(0, 0);
            return Instance._sentData;
        }

        internal static State GetState()
        {
            if (CurrentSurgeDevice == null)
                return State.Disabled;
            return CurrentSurgeDevice.GetState();
        }

        public static bool IsFound()
        {
            return IsReady() || GetState() == State.Initialization || GetState() == State.ConnectionLost || GetState() == State.EmergencyStop || GetState() == State.Closing;
        }

        public static bool IsReady()
        {
            return GetState() == State.Running;
        }

        /// <summary>
        /// The scene has one emergency button, which stops the motion platform; the surge follows it.
        /// </summary>
        internal static bool IsEmergencyStop()
        {
            return MotionVR_Manager.Instance && MotionVR_Manager.IsEmergencyStop();
        }

        internal static bool IsShutdownInProgress()
        {
            return Instance._shutdownInProgress;
        }

        private void OnApplicationQuit()
        {
            _shutdownInProgress = true;
            if (CurrentSurgeDevice != null)
                CurrentSurgeDevice.CloseDevice();
        }
    }
}
