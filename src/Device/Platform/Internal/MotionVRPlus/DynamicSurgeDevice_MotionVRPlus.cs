using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using Solvira;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    /// <summary>
    /// MonoBehaviour that owns the serial link to the actuator and runs a state machine on its own
    /// thread, starting in Research, then Initialization, then Running.
    /// </summary>
    public class DynamicSurgeDevice_MotionVRPlus : MonoBehaviour
    {
        #region Public Variables
        /// <summary>
        /// Resolves through the manager each time, so it follows whichever device the manager
        /// currently holds.
        /// </summary>
        public static DynamicSurgeDevice_MotionVRPlus Current
        {
            get
            {
                return MotionVRPlus_Manager.CurrentSurgeDevice;
            }
        }

        /// <summary>
        /// Full forward-back travel in real units; relative positions 0..1 map onto
        /// 0..MaxSurgeAmplitude.
        /// </summary>
        public float MaxSurgeAmplitude = 0.07f;
        /// <summary>
        /// Full speed in real units; relative speeds 0..1 map onto 0..MaxSpeedValue.
        /// </summary>
        public float MaxSpeedValue = 0.2f;

        #endregion
        #region Thread Variables
        protected ThreadController _threadController;
        protected StateMachine _threadStateMachine;

        #endregion
        #region Struct/Enum for SCN6-Server protocol
        protected SCN6_SocketCommunication _scn6; // Contains the data of the SCN6 device (Connected device and Config selected)
        #endregion
        #region Value Logic
        /// <summary>
        /// The actuator counts positions negatively: relative 0 sends 0 and relative 1 sends -7000.
        /// </summary>
        private const int ACTUATOR_POSITION_LOGIC_MIN =     0;
        private const int ACTUATOR_POSITION_LOGIC_MAX = -7000;

        /// <summary>
        /// Speeds below 100 are raised to 100, so even a zero speed request moves at the minimum.
        /// </summary>
        private const int ACTUATOR_SPEED_LOGIC_MIN = 100;
        private const int ACTUATOR_SPEED_LOGIC_MAX = 7500;
        #endregion
        /// <summary>
        /// Starts at -1, which no clamped speed equals, so the first speed is always sent.
        /// </summary>
        protected float previousSpeedSent = -1f;
        #region Device Functions
        public virtual void Initialize()
        {
            _threadStateMachine = new StateMachine();
            _threadController = null;
        }
        
        /// <summary>
        /// Runs on the controller's thread and ticks the state machine about every 100 ms until a
        /// state stops or quits it. Returns at once when the device is not used.
        /// </summary>
        protected virtual void Thread()
        {
            if (MotionVRPlus_Manager.Instance.usage == Usage.Ignore)
                return;

            GameConsole.Log("[MotionVR+] Thread started !", "", MotionVRPlus_Manager.Verbose);
            // A fresh machine on each start, so a restart begins again with the port search.
            _threadStateMachine = new StateMachine(new MotionVRPlusState_Research());
            Stopwatch timer = new Stopwatch();
            timer.Start();
            while (_threadStateMachine.IsRunning())
            {
                // State process
                _threadStateMachine.Process();

                // Delay
                if (timer.ElapsedMilliseconds < 100f )
                    System.Threading.Thread.Sleep(Mathf.RoundToInt(100f - timer.ElapsedMilliseconds));
                // Restarted after the sleep, so each tick measures only the next Process call; a
                // tick longer than 100 ms is followed without any pause.
                timer.Restart();
            }
        }
        
        public virtual void Activate()
        {
            GameConsole.Log("[MotionVR+] Activate device", "SCN6 actuators", MotionVRPlus_Manager.Verbose);
            if (_threadController == null)
                _threadController = ThreadController.Instantiate(transform, "MotionVRPlus_ThreadController");

            if (!_threadController.IsRunning())
                _threadController.StartThread(Thread);
        }
        
        /// <summary>
        /// Casts the running state's ID to State; Disabled when no machine exists or it has
        /// stopped.
        /// </summary>
        public virtual State GetState()
        {
            if (_threadStateMachine == null || !_threadStateMachine.IsRunning())
                return State.Disabled;
            return (State)_threadStateMachine.GetStateID();
        }
        #endregion

        #region Value calculations
        /// <summary>
        /// Example with the defaults: 0.1 real speed gives 0.5, and 0.3 clamps to 1.
        /// </summary>
        public float ConvertFromRealSpeed(float realSpeed)
        {
            return Mathf.Clamp01(realSpeed/MaxSpeedValue);
        }
        public float ConvertFromRealPosition(float realPosition)
        {
            return Mathf.Clamp01(realPosition / MaxSurgeAmplitude);
        }

        public float ConvertToRealSpeed(float relativeSpeed)
        {
            return Mathf.Clamp(relativeSpeed * MaxSpeedValue, 0f, MaxSpeedValue);
        }

        /// <summary>
        /// Example with the defaults: 0.5 gives 0.035; negative inputs give 0.
        /// </summary>
        public float ConvertToRealPosition(float relativePosition)
        {
            return Mathf.Clamp(relativePosition * MaxSurgeAmplitude, 0f, MaxSurgeAmplitude);
        }
        #endregion
        #region SCN6 Connection Functions

        internal bool IsSCN6Ready()
        {
            return _scn6 != null && !_scn6.FailureHappened && _scn6.State == State.Running;
        }

        internal SCN6_SocketCommunication GetSCN6()
        {
            return _scn6;
        }

        /// <summary>
        /// Returns null when no port name contains "COM" plus the index, so callers must handle a
        /// null task. Note that "COM1" also matches COM10 and later.
        /// </summary>
        internal Task<string> OpenSCN6(ushort portIndex)
        {
            // Check if the device is really connected on this port (waste of timeout if not)
            List<string> ports = new List<string>(SerialPort.GetPortNames());
            // Skipping absent ports avoids waiting for the open timeout.
            if (ports.Find(x => x.Contains("COM" + portIndex)) == null)
                return null;

            // If there is connection, close it, and wait for the close so that it doesn't drop
            // the new connection
            if (_scn6 != null)
                CloseSCN6(true).Wait();

            // Open a new connection
            _scn6 = new SCN6_SocketCommunication();
            if (_scn6 != null && !_scn6.FailureHappened)
                return _scn6.Initialize(portIndex);
            return null;
        }

        /// <summary>
        /// A canceled movement sends only a stop. Otherwise speed goes out before position, so the
        /// move runs at the new speed. Always true unless it is a stop, whose result is returned as
        /// is.
        /// </summary>
        internal async Task<bool> SendCurrentSettings()
        {
            if (MotionVRPlus_Manager.MovementCanceled)
                return (await SendStopToActuator());

            SurgeData data = MotionVRPlus_Manager.GetDataToSend();
            // Null when the speed is unchanged, since nothing is sent then.
            Task<bool> send_speed = SendSpeedToActuator(data.Speed);
            if (send_speed != null)
                await send_speed;

            await SendSurgeToActuator(data.Surge);
            MotionVRPlus_Manager.SetSentData(data);
            return true;
        }
        
        /// <summary>
        /// Sends only when the speed differs from the last one sent, and returns null otherwise.
        /// The stored value is updated before the send, so a failed send is not retried for that
        /// same speed.
        /// </summary>
        internal Task<bool> SendSpeedToActuator(float speed)
        {
            if (previousSpeedSent != speed)
            {
                previousSpeedSent = speed;
                return _scn6.SendData(SCN6_SocketCommunication.MessageType.SetSpeedSCN6, ActuatorSpeed(speed));
            }
            return null;
        }
        internal Task<bool> SendSurgeToActuator(float surge)
        {
            return _scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, ActuatorDelta(surge));
        }
        internal Task<bool> SendStopToActuator()
        {
            return _scn6.SendData(SCN6_SocketCommunication.MessageType.StopMoveSCN6, "");
        }

        /// <summary>
        /// Does nothing unless the link is ready; a link that has failed keeps its object.
        /// </summary>
        internal async Task CloseSCN6(bool emergency = false)
        {
            // If there is connection, close it
            if (IsSCN6Ready())
            {
                string result = await _scn6.Close(emergency);
                _scn6 = null;
                GameConsole.Log("[MotionVR+] SCN6 closed", result, MotionVRPlus_Manager.Verbose);
            }
        }

        /// <summary>
        /// This function convert a float in percentage to send to the actuator
        /// </summary>
        /// <param name="speed">Speed in percentage</param>
        /// <returns>The speed to send to the actuator</returns>
        internal static string ActuatorSpeed(float speed)
        {
            // Example: 0.5 gives 3750; 0 is clamped up to 100; 1.2 is clamped down to 7500.
            return (Mathf.FloorToInt(Mathf.Clamp(ACTUATOR_SPEED_LOGIC_MAX*speed, ACTUATOR_SPEED_LOGIC_MIN, ACTUATOR_SPEED_LOGIC_MAX))).ToString();
        }
        /// <summary>
        /// This function convert a float in percentage to send to the actuator
        /// </summary>
        /// <param name="delta">ratio in percentage</param>
        /// <returns>The position to send to the actuator</returns>
        internal static string ActuatorDelta(float delta)
        {
            // Example: 0.5 gives "-3500". The input is clamped to 0..1 first, so the result stays
            // within -7000..0.
            return (Mathf.Clamp(Mathf.Clamp01(delta) * ACTUATOR_POSITION_LOGIC_MAX, ACTUATOR_POSITION_LOGIC_MAX, ACTUATOR_POSITION_LOGIC_MIN)).ToString("F0");
        }
        #endregion
        #region Qt-Apllication interfaces
        /// <summary>
        /// See QtAppManager.CheckConfig
        /// </summary>
        /// <returns>True if the application is allowed to quit</returns>
        public bool WantsToQuit()
        {
            // Not silent, so the reason for allowing or blocking the quit gets logged.
            return QuitAllowed(false);
        }
        /// <summary>
        /// See QtAppManager.ForcedClosure
        /// </summary>
        public virtual void ForcedClosure()
        {
            if (_threadController != null && _threadController.IsRunning())
                _threadController.StopThread();
            // Forcing a null state ends the loop even when the thread was not stopped.
            _threadStateMachine.ForceState(null);
            CloseSCN6(true);
        }
        /// <summary>
        /// This function shuts down safely the device if there is no result movement or an emergency stop required.
        /// It block the closure if the device needs to return to its Homing position.
        /// </summary>
        public virtual bool QuitAllowed(bool silentMode = true)
        {
            // An emergency stop skips homing and closes at once.
            if (MotionVRPlus_Manager.IsEmergencyStop()) // Has Emergency Stop ?
            {
                if (!silentMode)
                    GameConsole.Log("[MotionVR+] Authorized closure", "emergency stop", MotionVRPlus_Manager.Verbose);
                ForcedClosure();
                return true;
            }

            // While the device is found and the machine runs, quitting is refused so Closure can
            // bring the actuator home first.
            if (_threadStateMachine.IsRunning() && MotionVRPlus_Manager.IsFound()) // Has movement
            {
                if (!silentMode)
                    GameConsole.Log("[MotionVR+] Blocked closure", "Homing needed", MotionVRPlus_Manager.Verbose);
                return false;
            }
            if (_threadController != null && _threadController.IsRunning())
                _threadController.StopThread();
            if (!silentMode)
                GameConsole.Log("[MotionVR+] Authorized closure", "Homing ended", MotionVRPlus_Manager.Verbose);
            return true;
        }
        /// <summary>
        /// Close properly the device in a short time
        /// </summary>
        public void CloseDevice()
        {
        }
        #endregion
    }
}
