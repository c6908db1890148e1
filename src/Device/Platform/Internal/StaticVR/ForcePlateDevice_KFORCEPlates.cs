/*
 * Drives two serial-connected plates, left and right, through a state machine that starts in the
 * port search state. Update advances that machine each frame unless the manager ignores the
 * device. The states call InitializeLeftPlatform and InitializeRightPlatform when a port answers,
 * and GetCoPFromKFORCEPlates on every running step. That call fills the raw, time-read and
 * flexible CoP values the getters return. The plate getters close and drop a plate that reports
 * inactive. QuitAllowed blocks quitting until the machine stops, and ForcedClosure tears
 * everything down at once.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using UnityEngine;
using Solvira;
using Solvira.Math;
using Solvira.Utility;
using Debug = UnityEngine.Debug;
using static Solvira.Device.Platform.Internal.StaticVR.KFORCEPlate;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class ForcePlateDevice_KFORCEPlates : ForcePlateDevice_Base
    {
        /// <summary>
        /// Null whenever the manager's current device is of another type; the state classes reach
        /// this device through it.
        /// </summary>
        public static ForcePlateDevice_KFORCEPlates Current
        {
            get { return StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates; }
        }

        public const string KFORCEPlateL = "KFORCEPlateL";
        public const string KFORCEPlateR = "KFORCEPlateR";

        /// <summary>
        /// Per-axis scale applied only by GetFlexibleModeCoP; the default of one leaves the value
        /// as it is.
        /// </summary>
        public Vector2 coefficient = Vector2.one;

        protected KFORCEPlate _leftPlatform;
        protected KFORCEPlate _rightPlatform;
        protected Vector2 _rawCoP;
        protected Vector2 _smoothedCoP;
        protected Vector2 _flexibleModeCoP;
        /// <summary>
        /// Created on the first CoP update and fed the unweighted raw combined CoP on each running
        /// step.
        /// </summary>
        private TimeScaledAverage<Vector2> _flexibleModeCoPAverage;

        #region Initialization ----------------------------------------------
        /// <summary>
        /// Clears the plate references without closing them; the base call supplies a fresh state
        /// machine.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _leftPlatform = null;
            _rightPlatform = null;
        }

        #endregion

        #region Update 

        /// <summary>
        /// Nothing is polled while usage is Ignore or before a machine exists.
        /// </summary>
        public override void Update()
        {
            if (StaticVR_Manager.Instance.usage == Usage.Ignore || _stateMachine == null)
            {
                return;
            }
            _stateMachine.Process();
        }

        #endregion

        #region Activation & Tare
        /// <summary>
        /// Replaces the machine only when none exists or its state ID is 0. Calling it while
        /// searching or running leaves that machine untouched.
        /// </summary>
        public override void Activate()
        {
            GameConsole.Log("[StaticVR] Activate device", "KFORCE Plates", StaticVR_Manager.Verbose);
            if (_stateMachine == null || _stateMachine.GetStateID() == 0)
            {
                _stateMachine = new StateMachine(new StaticVRState_Research());
            }
        }

        /// <summary>
        /// Each plate still present and active is tared; a missing plate is skipped.
        /// </summary>
        public override void Tare()
        {
            KFORCEPlate left = GetLeftPlatform();
            if (left != null)
            {
                left.Tare();
            }
            KFORCEPlate right = GetRightPlatform();
            if (right != null)
            {
                right.Tare();
            }
        }
        #endregion

        #region Getters & Setters ----------------------------------------
        public override State GetState()
        {
            return base.GetState();
        }

        public override Vector2 GetCoP()
        {
            return _smoothedCoP;
        }

        /// <summary>
        /// Returns zero unless Running; otherwise it sums each plate's total read at DateTime.Now.
        /// </summary>
        public override float GetWeight()
        {
            if (GetState() != State.Running)
            {
                return 0;
            }
            return GetLeftPlatformWeight(PlatformWeightFlag.Total) + GetRightPlatformWeight(PlatformWeightFlag.Total);
        }

        public override Vector2 RealCoP(Vector2 relativeCoP)
        {
            return _platformModelSettings.ConvertCoP(relativeCoP);
        }

        public override Vector2 RelativeCoP(Vector2 realCoP)
        {
            return _platformModelSettings.ConvertCoPInverted(realCoP);
        }

        public float GetLeftPlatformWeight(PlatformWeightFlag flag)
        {
            KFORCEPlate platform = GetLeftPlatform();
            if (platform != null)
            {
                return platform.GetWeight(DateTime.Now, flag);
            }
            return 0;
        }

        public Vector2 GetLeftPlatformCoP()
        {
            KFORCEPlate platform = GetLeftPlatform();
            if (platform != null)
            {
                return platform.GetCoP(DateTime.Now);
            }
            return Vector2.zero;
        }

        public float GetRightPlatformWeight(PlatformWeightFlag flag)
        {
            KFORCEPlate platform = GetRightPlatform();
            if (platform != null)
            {
                return platform.GetWeight(DateTime.Now, flag);
            }
            return 0;
        }

        public Vector2 GetRightPlatformCoP()
        {
            KFORCEPlate platform = GetRightPlatform();
            if (platform != null)
            {
                return platform.GetCoP(DateTime.Now);
            }
            return Vector2.zero;
        }

        /// <summary>
        /// Front and Rear add that part from both plates, while Left and Right return one plate's
        /// total. Any other flag falls back to both totals. Example: with plate totals of 30 and
        /// 25, Left gives 30 and the fallback gives 55.
        /// </summary>
        public float GetWeight(WeightFlag flag)
        {
            if (GetState() != State.Running)
            {
                return 0;
            }
            switch (flag)
            {
                case WeightFlag.Front:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Front) + GetRightPlatformWeight(PlatformWeightFlag.Front);
                case WeightFlag.Right:
                    return GetRightPlatformWeight(PlatformWeightFlag.Total);
                case WeightFlag.Rear:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Rear) + GetRightPlatformWeight(PlatformWeightFlag.Rear);
                case WeightFlag.Left:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Total);
            }
            return GetLeftPlatformWeight(PlatformWeightFlag.Total) + GetRightPlatformWeight(PlatformWeightFlag.Total);
        }

        public Vector2 GetRawCoP()
        {
            return _rawCoP;
        }

        public override Vector2 GetFlexibleModeCoP()
        {
            return new Vector2(_flexibleModeCoP.x * coefficient.x, _flexibleModeCoP.y * coefficient.y);
        }

        /// <summary>
        /// A plate that reports inactive is closed and cleared here. This getter and every weight,
        /// CoP and tare call through it then return null or zero until a search installs a new
        /// plate. The right getter works the same way.
        /// </summary>
        internal KFORCEPlate GetLeftPlatform()
        {
            if (_leftPlatform != null && !_leftPlatform.IsActive())
            {
                CloseLeftPlatform();
            }
            return _leftPlatform;
        }

        internal KFORCEPlate GetRightPlatform()
        {
            if (_rightPlatform != null && !_rightPlatform.IsActive())
            {
                CloseRightPlatform();
            }
            return _rightPlatform;
        }

        #endregion

        #region Internal methods ----------------------------------------

        /// <summary>
        /// Closes any previous left plate before wrapping the newly found port, so repeated
        /// detection does not leave an older plate open.
        /// </summary>
        internal void InitializeLeftPlatform(SerialPort serialPort)
        {
            if (_leftPlatform != null)
            {
                _leftPlatform.Close();
            }
            _leftPlatform = new KFORCEPlate(serialPort, Side.Left);
        }

        internal void InitializeRightPlatform(SerialPort serialPort)
        {
            if (_rightPlatform != null)
            {
                _rightPlatform.Close();
            }
            _rightPlatform = new KFORCEPlate(serialPort, Side.Right);
        }

        /// <summary>
        /// Does nothing when no plate is held; otherwise it closes and clears the plate.
        /// </summary>
        internal void CloseLeftPlatform()
        {
            if (_leftPlatform != null)
            {
                _leftPlatform.Close();
                _leftPlatform = null;
            }
        }

        internal void CloseRightPlatform()
        {
            if (_rightPlatform != null)
            {
                _rightPlatform.Close();
                _rightPlatform = null;
            }
        }

        internal static void SendMessageToPort(SerialPort serialPort, StaticVRByteCode message)
        {
            SendMessageToPort(serialPort, (byte)message);
        }

        /// <summary>
        /// Writes the single byte only to a non-null, open port; otherwise the message is dropped
        /// without error.
        /// </summary>
        internal static void SendMessageToPort(SerialPort serialPort, byte message)
        {
            byte[] bytes = { message };
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Write(bytes, 0, 1);
            }
        }

        /// <summary>
        /// _rawCoP combines each plate's raw CoP and raw total weight. _smoothedCoP uses the values
        /// each plate gives for DateTime.Now. A missing plate counts as zero CoP and zero weight,
        /// so with both missing both results are zero. The flexible CoP averages the raw result
        /// over the manager's flexibleModeSmoothnessDuration.
        /// </summary>
        internal void GetCoPFromKFORCEPlates()
        {
            Vector2 leftPlatformCoP = _leftPlatform?.GetRawCoP() ?? Vector2.zero;
            float leftWeight = _leftPlatform?.GetRawWeight(PlatformWeightFlag.Total) ?? 0;
            Vector2 rightPlatformCoP = _rightPlatform?.GetRawCoP() ?? Vector2.zero;
            float rightWeight = _rightPlatform?.GetRawWeight(PlatformWeightFlag.Total) ?? 0;

            _rawCoP = _platformModelSettings.ComputeCoP(leftPlatformCoP, leftWeight, rightPlatformCoP, rightWeight);

            // These weights go through the getters, which may close a plate found inactive; the
            // raw reads above use the fields directly.
            Vector2 leftPlatformSmoothedCoP = _leftPlatform?.GetCoP(DateTime.Now) ?? Vector2.zero;
            float leftWeightSmoothed = GetLeftPlatformWeight(PlatformWeightFlag.Total);
            Vector2 rightPlatformSmoothedCoP = _rightPlatform?.GetCoP(DateTime.Now) ?? Vector2.zero;
            float rightWeightSmoothed = GetRightPlatformWeight(PlatformWeightFlag.Total);

            _smoothedCoP = _platformModelSettings.ComputeCoP(leftPlatformSmoothedCoP, leftWeightSmoothed, rightPlatformSmoothedCoP, rightWeightSmoothed);

            if (_flexibleModeCoPAverage == null)
            {
                _flexibleModeCoPAverage = new TimeScaledAverage<Vector2>(500);
            }
            _flexibleModeCoPAverage.AddValue(_rawCoP);
            _flexibleModeCoP = _flexibleModeCoPAverage.GetLinearSmoothAvg(StaticVR_Manager.Instance.flexibleModeSmoothnessDuration);

        }

        /// <summary>
        /// Logs one error per missing or stalled plate on every call. Returns true only when both
        /// plates exist and report data flow; the running state switches to ConnectionLost when it
        /// is false.
        /// </summary>
        internal bool IsDataFlow()
        {
            if (_leftPlatform == null)
            {
                GameConsole.LogError("[StaticVR] Dataflow error", "Left platform NULL");
            }
            if (_leftPlatform != null && !_leftPlatform.IsDataFlow())
            {
                GameConsole.LogError("[StaticVR] Dataflow error", "Left platform is inactive");
            }
            if (_rightPlatform == null)
            {
                GameConsole.LogError("[StaticVR] Dataflow error", "Right platform NULL");
            }
            if (_rightPlatform != null && !_rightPlatform.IsDataFlow())
            {
                GameConsole.LogError("[StaticVR] Dataflow error", "Right platform is inactive");
            }
            return _leftPlatform?.IsDataFlow() == true && _rightPlatform?.IsDataFlow() == true;
        }

        #endregion
        #region Forced closure --------------------------------

        /// <summary>
        /// Forces the machine's state, then closes both plates and every pending port search,
        /// without the closure state's delay.
        /// </summary>
        public override void ForcedClosure()
        {
            _stateMachine?.ForceState();
            CloseLeftPlatform();
            CloseRightPlatform();
            KFORCEResearch.CloseAll();
        }

        #endregion

        #region Closure ------------------------------------------------------------

        /// <summary>
        /// Refuses while the machine reports running. Once allowed, it closes all port searches
        /// before returning true.
        /// </summary>
        public override bool QuitAllowed(bool silentMode = false)
        {
            if (_stateMachine?.IsRunning() == true)
            {
                GameConsole.Log("[StaticVR] Blocked closure", "Serial ports must be released", StaticVR_Manager.Verbose);
                return false;
            }

            KFORCEResearch.CloseAll();
            GameConsole.Log("[StaticVR] Authorized closure", "Serial ports released", StaticVR_Manager.Verbose);
            return true;
        }


        #endregion

    }
}
