namespace Solvira.Device.Platform.Internal
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Events;

    /// <summary>
    /// Chooses one device from a serialized list using the device settings, and sends to it either
    /// keyboard/controller input, balance-board centre of pressure (flexible mode), or modifiers
    /// sent by the scene.
    /// </summary>
    public class MotionVR_Manager : PersistentSingleton<MotionVR_Manager>
    {
        #region Interface members
        /// <summary>
        /// Control if the manager try to communicate with the Motion platform.
        /// </summary>
        public Usage usage = Usage.Needed;

        /// <summary>
        /// Manage all Dynamic platform device referenced in Unity.
        /// </summary>
        public List<MotionVR.DynamicPlatformDevice_Base> dynamicPlatformDevices = new List<MotionVR.DynamicPlatformDevice_Base>();
        /// <summary>
        /// The modifiers wanted for the device.
        /// </summary>
        protected LogicalModifiers _wantedModifier = null;
        /// <summary>
        /// Allow to manually add depth, roll, heave on keyboard.
        /// </summary>
        public bool allowManualControl = true;
        /// <summary>
        /// The last modifiers sent to the device.
        /// </summary>
        protected LogicalModifiers _sentModifier = null;
        #endregion


        /// <summary>
        /// Define the wanted transform thanks to keyboard input.
        /// </summary>
        protected LogicalModifiers _logicalModifiersFromInputs = null;
        protected bool _flexibleModeEnabled = false;
        protected bool _manualControlEnabled = false;
        [Header("Debug")]
        public bool verbose = true;
        private bool _shutdownInProgress = false;
        private bool _isEmergencyStopEnabled = false;
        private float? _emergencyOverrideHeight = null;

        public static bool FlexibleModeEnabled
        {
            // Flexible and manual control exclude each other; turning one on turns the other off.
            get => Instance ? Instance._flexibleModeEnabled : false;
            // The setter has no null guard, so it needs an existing Instance.
            set
            {
                Instance._flexibleModeEnabled = value;
                if (value)
                    Instance._manualControlEnabled = false;
            }
        }
        public static bool ManualControlEnabled
        {
            get => Instance ? Instance._manualControlEnabled : false;
            set
            {
                // When allowManualControl is false, any value assigned is ignored and manual
                // control is forced off.
                if(!Instance.allowManualControl)
                {
                    Instance._manualControlEnabled = false;
                    return;
                }

                Instance._manualControlEnabled = value;
                if (value)
                    Instance._flexibleModeEnabled = false;
            }
        }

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

        /// <summary>
        /// Factor apply to all direction of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorGlobal
        {
            // Reading gives 0 when no device is selected; writing then has no effect.
            get { return CurrentDynamicPlatformDevice?._factorGlobal ?? 0f; }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    // Setting the global factor overwrites all six direction factors, so any
                    // direction tuned before this is lost.
                    CurrentDynamicPlatformDevice._factorGlobal = value;
                    CurrentDynamicPlatformDevice._factorFront = value;
                    CurrentDynamicPlatformDevice._factorRear = value;
                    CurrentDynamicPlatformDevice._factorLeft = value;
                    CurrentDynamicPlatformDevice._factorRight = value;
                    CurrentDynamicPlatformDevice._factorBottom = value;
                    CurrentDynamicPlatformDevice._factorTop = value;
                }
            }
        }
        /// <summary>
        /// Factor apply to the front of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorFront
        {
            get { return CurrentDynamicPlatformDevice?._factorFront ?? 0f; }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorFront = value; }
        }
        /// <summary>
        /// Factor apply to the rear of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorRear
        {
            get { return CurrentDynamicPlatformDevice?._factorRear ?? 0f; }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorRear = value; }
        }
        /// <summary>
        /// Factor apply to the left of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorLeft
        {
            get { return CurrentDynamicPlatformDevice?._factorLeft ?? 0f; }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorLeft = value; }
        }
        /// <summary>
        /// Factor apply to the right of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorRight
        {
            get { return CurrentDynamicPlatformDevice?._factorRight ?? 0f; }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorRight = value; }
        }
        /// <summary>
        /// Factor apply to the top of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorTop
        {
            // The top and bottom getters cap the value at 1, but the setters store any value as it
            // is.
            get { return Mathf.Min(CurrentDynamicPlatformDevice?._factorTop ?? 0f, 1); }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorTop = value; }
        }
        /// <summary>
        /// Factor apply to the bottom of the device. It is a value between 0 and 1.
        /// </summary>
        public static float FactorBottom
        {
            get { return Mathf.Min(CurrentDynamicPlatformDevice?._factorBottom ?? 0f, 1); }
            set { if (CurrentDynamicPlatformDevice != null) CurrentDynamicPlatformDevice._factorBottom = value; }
        }

        public static MotionVR.DynamicPlatformDevice_Base CurrentDynamicPlatformDevice
        {
            get
            {
                if (Instance == null)
                    return null;

                // When the platform is Needed but the settings say NONE, the first list entry is
                // used as a fallback, so the list must never be empty. Otherwise NONE means no
                // device.
                if (Instance.usage == Usage.Needed && PatientManager.Settings.DeviceSettings.GetDynamicPlatformDevice() == PatientManager.Settings.DynamicPlatformDevice.NONE)
                {
                    Debug.LogWarning("DynamicPlatformDevice.NONE detected");
                    return Instance.dynamicPlatformDevices[0];
                }
                else if (PatientManager.Settings.DeviceSettings.GetDynamicPlatformDevice() == PatientManager.Settings.DynamicPlatformDevice.NONE)
                {
                    return null;
                }
                else
                {
                    // The enum value is used as a list index, so the list order must match
                    // DynamicPlatformDevice.
                    return Instance.dynamicPlatformDevices[(int)PatientManager.Settings.DeviceSettings.GetDynamicPlatformDevice()];
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // A duplicate singleton must not hook the quit handler or initialize the device a
            // second time.
            if (DuplicatedSingleton)
                return;

            // The device's WantsToQuit can delay quitting while the platform shuts down.
            if (CurrentDynamicPlatformDevice != null)
                Application.wantsToQuit += CurrentDynamicPlatformDevice.WantsToQuit;
            _logicalModifiersFromInputs = new LogicalModifiers(0, 0, 0);

            if (CurrentDynamicPlatformDevice != null)
                CurrentDynamicPlatformDevice.Initialize();
        }

        private void Update()
        {
            // Input is read every frame, even with manual control off, so GetLogicalModifierToSend
            // always has a value to use.
            _logicalModifiersFromInputs = GetModifiersFromInputs();

            if (CurrentDynamicPlatformDevice)
            {
                CurrentDynamicPlatformDevice.Update();
            }

            // In these two modes the manager sends on every frame, and SendModifiers ignores calls
            // coming from outside.
            if (FlexibleModeEnabled)
            {
                // Both branches call the device without a null check; the modes are only expected
                // to be on while a device is selected.
                _wantedModifier = CurrentDynamicPlatformDevice.ApplyFactors(GetModifiersFromStaticVR());
                // The value actually sent comes from GetLogicalModifierToSend, which replaces it
                // with the last sent value during an emergency stop.
                LogicalModifiers finalModifier = GetLogicalModifierToSend();

                CurrentDynamicPlatformDevice.Send(finalModifier);
            }
            else if (ManualControlEnabled)
            {
                _wantedModifier = CurrentDynamicPlatformDevice.ApplyFactors(_logicalModifiersFromInputs);
                LogicalModifiers finalModifier = GetLogicalModifierToSend();

                CurrentDynamicPlatformDevice.Send(finalModifier);
            }
        }


        /// <summary>
        /// Get the last motion requested to the platform.
        /// </summary>
        /// <returns>The last logical modifier object sent to the platform.</returns>
        public static LogicalModifiers GetSentModifiers()
        {
            if (!Instance || Instance._sentModifier == null)
                return new LogicalModifiers(0, 0, 0);
            else
                return Instance._sentModifier;
        }

        /// <summary>
        /// Send modifiers to the platform.
        /// />
        /// </summary>
        /// <param name="wantedModifier">New logical modifiers to set on the platform.</param>
        public static void SendModifiers(LogicalModifiers wantedModifier)
        {
            // Outside sends are dropped while input-driven modes own the platform, and also when
            // there is nothing to send or no device.
            if (FlexibleModeEnabled || ManualControlEnabled || wantedModifier == null || CurrentDynamicPlatformDevice == null)
                return;

            Instance._wantedModifier = CurrentDynamicPlatformDevice.ApplyFactors(wantedModifier);
            LogicalModifiers finalModifier = GetLogicalModifierToSend();
            CurrentDynamicPlatformDevice.Send(finalModifier);
        }

        /// <summary>
        /// Send modifiers to the platform without applying factors or verification.
        /// />
        /// </summary>
        /// <param name="wantedModifiers">New logical modifiers to set on the platform.</param>
        public static void SendRawModifiers(LogicalModifiers wantedModifier)
        {
            // Factors are not applied here and there is no null check, but the emergency-stop
            // override in GetLogicalModifierToSend still applies.
            Instance._wantedModifier = wantedModifier;
            LogicalModifiers finalModifier = GetLogicalModifierToSend();
            CurrentDynamicPlatformDevice.Send(finalModifier);
        }

        public static bool IsFound()
        {
            // Found covers every state in which a platform has replied, including errors and
            // closing; only Disconnected and Disabled count as not found.
            return IsReady() || GetState() == State.Initialization || GetState() == State.ConnectionLost || GetState() == State.EmergencyStop || GetState() == State.Closing;
        }

        public static bool IsReady()
        {
            return GetState() == State.Running;
        }

        /// <summary>
        /// Try to search for the platform and initiate communication. This function does nothing if communication is already in progress.
        /// </summary>
        internal static void Activate()
        {
            Utility.GameConsole.Log("[MotionVR] Activation", "", Verbose);
            // Activates only from an idle state, so calling this while a connection is in progress
            // has no effect.
            if (CurrentDynamicPlatformDevice != null && (CurrentDynamicPlatformDevice.GetState() == State.Disconnected || CurrentDynamicPlatformDevice.GetState() == State.Disabled))
                CurrentDynamicPlatformDevice.Activate();
        }

        /// <summary>
        /// Retry to search for the platform and initiate communication if the search has failed. WARNING:This function does nothing if the manager is not in 'disconnected' or 'disabled' state.
        /// </summary>
        internal static void RestartResearch()
        {
            Utility.GameConsole.Log("[MotionVR] Restart research", "", Verbose);
            if (GetState() == State.Disconnected || GetState() == State.Disabled)
                Activate();
        }

        /// <summary>
        /// Get the current connexion state of the platform with PC.
        /// </summary>
        /// <returns>Current connexion state of the platform.</returns>
        internal static State GetState()
        {
            if (CurrentDynamicPlatformDevice == null)
                return State.Disabled;
            return CurrentDynamicPlatformDevice.GetState();
        }

        internal static void SetFactorPreset(float percentage)
        {
            if (CurrentDynamicPlatformDevice != null)
                CurrentDynamicPlatformDevice.SetFactorPreset(percentage);
        }

        internal static bool IsPresetCoroutineRunning()
        {
            if (CurrentDynamicPlatformDevice == null)
                return false;

            return CurrentDynamicPlatformDevice.IsPresetCoroutineRunning();
        }

        /// <summary>
        /// Clears any height override, so ForceHeightInEmergency has to be called after this to
        /// take effect.
        /// </summary>
        internal static void SetEmergencyStop()
        {
            Utility.GameConsole.Log("[MotionVR] Emergency stop", "", Verbose);
            Instance._emergencyOverrideHeight = null;
            Instance._isEmergencyStopEnabled = true;
        }

        internal static bool IsClosing()
        {
            return GetState() == State.Closing;
        }

        internal static bool IsEmergencyStop()
        {
            // True for the device-reported stop and also for the stop set here, which is never
            // cleared in this class.
            return GetState() == State.EmergencyStop || Instance._isEmergencyStopEnabled;
        }

        internal static bool IsShutdownInProgress()
        {
            // Becomes true only in OnApplicationQuit.
            return Instance._shutdownInProgress;
        }

        internal static bool IsInitializationInProgress()
        {
            return GetState() == State.Initialization;
        }

        /// <summary>
        /// Priority order: emergency stop first, which holds the last sent position (possibly null
        /// if nothing was sent), then manual, then flexible, then the stored wanted value.
        /// </summary>
        internal static LogicalModifiers GetLogicalModifierToSend()
        {
            if (!Instance)
                return new LogicalModifiers(0, 0, 0);
            else if (IsEmergencyStop())
                return Instance._sentModifier;
            else if (ManualControlEnabled)
                return CurrentDynamicPlatformDevice.ApplyFactors(Instance._logicalModifiersFromInputs);
            else if (FlexibleModeEnabled)
                return CurrentDynamicPlatformDevice.ApplyFactors(GetModifiersFromStaticVR());
            else
                return Instance._wantedModifier ?? new LogicalModifiers(0, 0, 0);
        }


        internal static LogicalModifiers GetModifiersFromInputs()
        {
            // Vertical drives pitch and Horizontal drives roll. Heave is -1 while minus or button
            // 4 is held, +1 for plus or button 5, and 0 otherwise; minus wins when both are held.
            return new LogicalModifiers(
                Input.GetAxisRaw("Vertical"),
                Input.GetAxisRaw("Horizontal"),
                GetAxisRaw(
                    Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.JoystickButton4),
                    Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.JoystickButton5),
                    -1, 1,
                    0
                )
            );
        }

        internal static float GetAxisRaw(bool minTrigger, bool maxTrigger, float min, float max, float defaultValue)
        {
            if (minTrigger) return min;
            if (maxTrigger) return max;
            return defaultValue;
        }

        internal static LogicalModifiers GetModifiersFromStaticVR()
        {
            Vector2 cop = StaticVR_Manager.ClampCoP(StaticVR_Manager.GetFlexibleModeCoP());
            // The centre of pressure's y drives pitch and its x drives roll.
            return new LogicalModifiers(cop.y, cop.x, 0);
        }

        internal static void SetSentLogicalModifiers(LogicalModifiers logicalModifiers)
        {
            // Stores a copy so that later changes to the caller's object do not change what is
            // reported as sent.
            Instance._sentModifier = new LogicalModifiers(logicalModifiers);
        }

        /// <summary>
        /// Calculate the highest factor possible for the heave motion.
        /// </summary>
        internal static float GetMaximalHeaveFactor()
        {
            var dpDevice = PatientManager.Settings.DeviceSettings.GetDynamicPlatformDevice();

            // The motion-system device and ceilings below 1.8 m are not limited at all and get the
            // full factor.
            if (dpDevice == PatientManager.Settings.DynamicPlatformDevice.MOTIONSYSTEM
                || PatientManager.Settings.DeviceSettings.Singleton.room.ceilingHeight < 1.8f)
                return 1f;

            float amplitude = CurrentDynamicPlatformDevice?.MaxHeaveAmplitude ?? 0;
            float colletHeight = 0.05f;
            float plateformHeight = 0.2f;

            float patientHeight = 1.8f;
            Debug.LogWarning("Patient height is not defined and set to 1m80 by default. Please get it from the GPv3 inputs.");

            // Space needed minus space available. Example: amplitude 0.3 and ceiling 2.4 give 0.2
            // + 0.05 + 0.3 + 1.8 − 2.35 = 0, so the factor is 1. With a ceiling of 2.3, heightLoss
            // is 0.1 and the factor is 1 − 0.1 / 0.15 ≈ 0.33.
            float heightLoss = plateformHeight + colletHeight + amplitude + patientHeight - (PatientManager.Settings.DeviceSettings.Singleton.room.ceilingHeight - colletHeight);

            // InverseLerp clamps, so the factor stays in 0..1 and reaches 0 once the loss equals
            // half the amplitude. A zero amplitude makes the range empty.
            float maximalfactor = 1 - Mathf.InverseLerp(0, amplitude / 2, heightLoss);

            if (heightLoss > 0)
                Debug.Log($"Low ceiling height detected : {PatientManager.Settings.DeviceSettings.Singleton.room.ceilingHeight}. Max factor set to {maximalfactor}");


            return maximalfactor;
        }

        internal static void ForceHeightInEmergency(float heightValue)
        {
            if (Instance != null)
            {
                Instance._emergencyOverrideHeight = heightValue;
            }
        }

        internal static float? GetEmergencyOverridedHeight()
        {
            return Instance?._emergencyOverrideHeight;
        }

        internal static LogicalModifiers ApplyFactors(LogicalModifiers modifiers)
        {
            // Without a device the modifiers are returned unchanged.
            return CurrentDynamicPlatformDevice?.ApplyFactors(modifiers) ?? modifiers;
        }

        private void OnApplicationQuit()
        {
            // The flag is set before closing so that code running during the close can see that a
            // shutdown is under way.
            _shutdownInProgress = true;
            if (CurrentDynamicPlatformDevice != null)
                CurrentDynamicPlatformDevice.CloseDevice();
        }
    }
}
