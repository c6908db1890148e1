/*
 * Drives a four-cylinder motion platform over a serial port. A state machine moves from searching
 * for COM8, through a slow initialization that holds the neutral pose, to running, and from there
 * to closure or emergency stop. Pitch, roll and heave modifiers become four cylinder lengths, then
 * 16-bit logical values, packed into byte frames laid out as AA, command, payload, CRC-16/XMODEM
 * high then low byte, 55, 00. The device object owns the one SerialPort. The state classes reach
 * it through the static Current accessor rather than holding a reference, and Update advances the
 * machine once per call after Activate has created it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using Solvira.Device.Platform;
using Solvira.Utility;
using static Solvira.Utility.StateMachine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Solvira.Device.Platform.Internal.MotionVR {
    public class DynamicPlatformDevice_MotionVR : DynamicPlatformDevice_Base {
        /*
         * Attributes
         */

        /* Serial Port Object Interface */
        protected SerialPort _serialPort = null;

        /*
         * Getters & Setters
         */
        public static new DynamicPlatformDevice_MotionVR Current => 
            MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR;


        /*
         * Functions
         */
        /* Interface implementation */
        public override void Initialize() {
            base.Initialize();
        }

        public override void Update() {
            // Nothing runs until Activate has created the state machine, and nothing runs while
            // the manager's usage is Ignore.
            if (MotionVR_Manager.Instance.usage == Usage.Ignore || _stateMachine == null)
                return;

            _stateMachine.Process();
        }

        public override void Activate() {
            GameConsole.Log("[MotionVR] Activate device", "MotionVR", MotionVR_Manager.Verbose);

            // A new machine starting in the search state is made only when none exists or the
            // current state reports ID 0; calling Activate while any other state is live keeps
            // that state.
            if (_stateMachine == null || _stateMachine.GetStateID() == 0)
                _stateMachine = new StateMachine(new MotionVRState_Research());
        }

        /* Device state */
        public override State GetState() {
            return base.GetState();
        }

        /*
         * Communication implementation
         */
        /* Send init (only set the speed in fact)
         * "speedCoefficient": 
         * if < 0.1% => Going up isn't possible, safety function being triggered
         * if > 0.2% => Highly dangerous (risk of hits) ! DON'T USE IT ! 
         * Range : [0 - 1] (the maximum speed factor)
         */
        internal void SendInitToMotionVR(float speedCoefficient) {
            // The coefficient is scaled to 0–65535 and written as four uppercase hex digits: 0.02
            // × 65535 = 1310.7 rounds to 1311, giving "051F", so the speed bytes are 05 then 1F.
            // Inputs below 0 or above 1 are clamped to 0000 or FFFF.
            string speedString = Mathf.RoundToInt(Mathf.Clamp(speedCoefficient * 65535, 0, 65535)).ToString("X4");
            
            // The init frame is AA, command 01, a fixed byte 04, the two speed bytes and five zero
            // bytes; the checksum is computed over exactly these ten bytes before the trailer is
            // appended.
            List<string> __commandHex = new List<string>() {
                "AA", "01", "04",
                speedString.Substring(0, 2), speedString.Substring(2, 2),
                "00", "00", "00", "00", "00" }; // init

            string xmodemCRC = Get_CRC_16_CCITT_XMODEM(string.Join(" ", __commandHex));
            // The four CRC digits are split into high byte then low byte, the same order used for
            // every 16-bit value in these frames.
            __commandHex.Add(xmodemCRC.Substring(0, 2));
            __commandHex.Add(xmodemCRC.Substring(2, 2));
            __commandHex.Add("55"); // termination
            __commandHex.Add("00"); // empty

            try {
                SendHexToMotionVR(__commandHex.ToArray());
                GameConsole.Log("[MotionVR] Initialized with speed : " + speedCoefficient, "", MotionVR_Manager.Verbose);
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Initialization exception", exception, true);
                // Any failure, including the CommunicationException that SendHexToMotionVR raises
                // after its own log, is logged again and rethrown as a new CommunicationException
                // wrapping the inner message.
                throw new CommunicationException("Can't send initialisation string (" + exception.Message + ")");
            }
        }

        /* Modifiers send (send_logical_values exemple in the doc) */
        internal override void Send(LogicalModifiers logicalModifiers) {
            // While an emergency stop or shutdown is in progress, caller modifiers are dropped
            // silently. Only the state classes, which call the Send…ToMotionVR methods directly,
            // move the platform then.
            if (MotionVR_Manager.IsEmergencyStop() || MotionVR_Manager.IsShutdownInProgress())
                return;
            
            SendLogicialModifiersToMotionVR(logicalModifiers);
        }

        /// <summary>
        /// Heave is capped to the range from −1 to the manager's maximal heave factor before sizes
        /// are computed. The modifiers, with that cap applied, are recorded as sent only after a
        /// successful write.
        /// </summary>
        internal void SendLogicialModifiersToMotionVR(LogicalModifiers modifiers) {
            // Check modifiers coherence
            modifiers.Heave = 
                Mathf.Clamp(modifiers.Heave, -1.0f, MotionVR_Manager.GetMaximalHeaveFactor()); // safety
            
            // Get cylinder size
            float[] __cylinderSizes = new float[4];
            // Row 0 holds each cylinder's pitch sign and row 1 its roll sign, giving (−1,−1),
            // (−1,+1), (+1,+1), (+1,−1) for cylinders 0 to 3. Positive pitch therefore raises
            // cylinders 2 and 3 and lowers 0 and 1, while positive roll raises 1 and 2 and lowers
            // 0 and 3.
            float[,] __symetryToTheAxis = { { -1, -1, 1, 1 }, { -1, 1, 1, -1 } };
            for (int i = 0; i < 4; ++i) {
                __cylinderSizes[i] = GetCylinderSize(modifiers, __symetryToTheAxis[0, i], __symetryToTheAxis[1, i]);
            }

            // Get cylinder logical values
            int[] __cylinderLogicialValues = new int[4];
            for (int i = 0; i < 4; ++i) {
                // A size of 0.2 maps to 65535. A neutral cylinder of 0.125 gives 0.125 / 0.2 ×
                // 65535 = 40959.375, rounded to 40959, hex 9FFF; the 0.05 lower size limit gives
                // 16384 (4000).
                __cylinderLogicialValues[i] = Mathf.RoundToInt(__cylinderSizes[i] / 0.2f * 65535);
            }

            // Get HEX
            string[] __cylinderLogicialHex = new string[4];
            for (int i = 0; i < 4; ++i) {
                // The clamp keeps each value within 512–64511 (0200–FBFF), so the 0.2 maximum
                // size, 65535, goes out as FBFF.
                __cylinderLogicialHex[i] = Mathf.Clamp(__cylinderLogicialValues[i], 512, 64511).ToString("X4");
            }

            // Create ContactFrame (commandNumber: 02)
            List<string> __commandHex = new List<string>() { "AA", "02" };
            // The payload is the four cylinder values in order 0 to 3, each as high byte then low
            // byte; with checksum and trailer the frame is 14 bytes.
            for (int i = 0; i < 4; ++i) {
                __commandHex.Add(__cylinderLogicialHex[i].Substring(0, 2));
                __commandHex.Add(__cylinderLogicialHex[i].Substring(2, 2));
            }

            string xmodemCRC = Get_CRC_16_CCITT_XMODEM(string.Join(" ", __commandHex));
            __commandHex.Add(xmodemCRC.Substring(0, 2));
            __commandHex.Add(xmodemCRC.Substring(2, 2));
            __commandHex.Add("55"); // termination
            __commandHex.Add("00"); // empty

            // Send MessageFrame
            try {
                // The sent modifiers are only recorded once the bytes have been written.
                if (SendHexToMotionVR(__commandHex.ToArray()))
                    MotionVR_Manager.SetSentLogicalModifiers(modifiers);
            }
            catch (Exception exception) {
                // Rethrown without a separate log line, because SendHexToMotionVR has already
                // logged the failure.
                throw new CommunicationException("Can't send data string (" + exception.Message + ")");
            }
        }

        /// <summary>
        /// Sends raw cylinder values without Send's emergency and shutdown check and without
        /// recording sent modifiers, so the closure and emergency states can still move the
        /// platform. The array needs at least four entries, and only the first four are used.
        /// </summary>
        internal void SendLogicalValuesToMotionVR(int[] cylinderLogicialValues) {
            // Get HEX
            string[] __cylinderLogicialHex = new string[4];
            for (int i = 0; i < 4; ++i) {
                // Same clamp as the modifiers path, so 0 goes out as 512 (0200) and 65535 as 64511
                // (FBFF).
                __cylinderLogicialHex[i] = Mathf.Clamp(cylinderLogicialValues[i], 512, 64511).ToString("X4");
            }
            
            // Create ContactFrame (commandNumber: 02)
            List<string> __commandHex = new List<string>() { "AA", "02" };
            for (int i = 0; i < 4; ++i) {
                __commandHex.Add(__cylinderLogicialHex[i].Substring(0, 2));
                __commandHex.Add(__cylinderLogicialHex[i].Substring(2, 2));
            }
            
            string xmodemCRC = Get_CRC_16_CCITT_XMODEM(string.Join(" ", __commandHex));
            __commandHex.Add(xmodemCRC.Substring(0, 2));
            __commandHex.Add(xmodemCRC.Substring(2, 2));
            __commandHex.Add("55"); // termination
            __commandHex.Add("00"); // empty
            
            // Send MessageFrame
            try {
                SendHexToMotionVR(__commandHex.ToArray());
            }
            catch (Exception exception) {
                throw new CommunicationException("Can't send data string (" + exception.Message + ")");
            }
        }
        
        /*
         * Communication tools
         */
        /* Command sender */
        internal bool SendHexToMotionVR(string[] hexCommandArray) {
            try {
                // Safety
                if (_serialPort == null) {
                    // A missing port gives a false return and an error log rather than an
                    // exception; a caller that ignores the return gets no other sign that nothing
                    // was written.
                    GameConsole.LogError("Trying to send a message to a null serial port !",
                        "Ready : " + IsSerialPortReady(), true);
                    return false;
                }
                
                // Parsing happens inside the try, so an entry that is not a one-byte hex value
                // ends up, like a write error, as a logged CommunicationException.
                byte[] __sendBytes = GetBytesFromHex(hexCommandArray);
                _serialPort.Write(__sendBytes, 0, __sendBytes.Length);
                return true;
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Can't send hex message to the serial port.", exception, true);
                throw new CommunicationException("[MotionVR] Can't send message : " + exception.Message);
            }
        }
        
        /* Cylinders size computation */
        internal float GetCylinderSize(LogicalModifiers modifiers, float signPitch, float signRoll) { 
            // With these heights the pitch and roll terms reach exactly ±0.075 at modifier ±1,
            // because the half-amplitude tangent cancels: 0.150 / tan(a) × tan(a) / 2 = 0.075. In
            // between, the response follows the tangent of the scaled angle rather than a straight
            // line.
            float heightPitch = 0.150f / Mathf.Tan((MaxPitchAmplitude / 2) * Mathf.Deg2Rad);
            // Starting from 0.125, a pitch of +1 gives 0.125 + 0.075 = 0.2 on a cylinder with
            // pitch sign +1 and 0.05 on sign −1, the two clamp limits. Heave adds Heave ×
            // MaxHeaveAmplitude / 2 equally to all four cylinders.
            float heightRoll = 0.150f / Mathf.Tan((MaxRollAmplitude / 2) * Mathf.Deg2Rad);
            
            // cylinder size on the back considering heave, pitch and roll
            return Mathf.Clamp(// safety
                0.125f
                + signPitch * heightPitch * Mathf.Tan((MaxPitchAmplitude / 2) * modifiers.Pitch * Mathf.Deg2Rad) / 2
                + signRoll * heightRoll * Mathf.Tan((MaxRollAmplitude / 2) * modifiers.Roll * Mathf.Deg2Rad) / 2
                + modifiers.Heave * MaxHeaveAmplitude / 2
                , 0.05f, 0.200f);
        }

        /* HEX Conversion */
        internal static byte[] GetBytesFromHex(string[] Hex) {
            // Each entry is parsed as one base-16 byte, in order; an entry above FF or with
            // non-hex characters throws.
            byte[] __data = new byte[Hex.Length];
            for (int i = 0; i < Hex.Length; i++) {
                __data[i] = Convert.ToByte(Hex[i], 16);
            }
            return __data;
        }

        /* CRK16 computing */
        internal static string Get_CRC_16_CCITT_XMODEM(string hexaString) {
            // The input is the space-separated hex of the frame so far. Spaces are removed and
            // each pair of characters becomes one byte, so an even digit count is expected.
            hexaString = hexaString.Replace(" ", "");
            byte[] data = Enumerable.Range(0, hexaString.Length).Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hexaString.Substring(x, 2), 16)).ToArray();

            ushort crc = 0;
            ushort polynomial;

            // A 256-entry table for polynomial 0x1021 is built on each call, processing bits most
            // significant first; entry i is the CRC of the single byte i starting from zero.
            ushort[] table = new ushort[256];
            for (int i = 0; i < table.Length; ++i) {
                crc = 0;
                polynomial = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j) {
                    if (((crc ^ polynomial) & 0x8000) != 0) {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else {
                        crc <<= 1;
                    }

                    polynomial <<= 1;
                }

                table[i] = crc;
            }

            // The register starts at 0 and gets no final XOR. For each byte, the running CRC is
            // shifted left 8 bits and XORed with the table entry indexed by its old high byte XOR
            // the data byte.
            crc = 0;
            for (int i = 0; i < data.Length; ++i) {
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (0xff & data[i])]);
            }

            // The result is always four uppercase hex digits, high byte first, which is what the
            // callers' Substring(0, 2) and Substring(2, 2) split rely on.
            return crc.ToString("X4");
        }

        /*
         * Communication functions
         */
        internal void OpenSerialPort(int index) {
            // Safety
            if (SerialPort.GetPortNames().ToList().Find(x => x.Contains("COM" + index)) == null)
                return;
            
            // Reaching here requires a system port name containing "COM" plus the index; otherwise
            // the method has returned without touching the current port.
            try {
                // Any current port is closed and dropped first, so a successful call replaces the
                // port rather than leaving a second one open.
                CloseSerialPort();
                GameConsole.Log("[MotionVR] Try to open serial port : " + index, "", MotionVR_Manager.Verbose);

                // The \\.\ device-path prefix lets Windows open COM ports numbered above 9 as well
                // as lower ones.
                string port = "\\\\.\\COM" + index;
                
                _serialPort = new SerialPort(port);
                // The link runs at 19200 baud, 8 data bits, no parity and two stop bits, with RTS
                // raised.
                _serialPort.BaudRate = 19200;
                _serialPort.DataBits = 8;
                _serialPort.Parity = Parity.None;
                _serialPort.StopBits = StopBits.Two;
                _serialPort.RtsEnable = true;
                _serialPort.Open();

                GameConsole.Log("[MotionVR] Serial port " + port + " opened !", "", MotionVR_Manager.Verbose);
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Catched exception on port openning", exception, true);
                // A failed open is logged and leaves _serialPort null, so IsSerialPortReady stays
                // false and the search or running state can try again later; the open's exception
                // is not passed to the caller.
                CloseSerialPort();
            }
        }

        internal SerialPort GetSerialPort() {
            return _serialPort;
        }

        internal bool IsSerialPortReady() {
            return _serialPort != null && _serialPort.IsOpen;
        }

        internal void CloseSerialPort() {
            GameConsole.Log("[MotionVR] Want to close serial port", "", MotionVR_Manager.Verbose);
            
            if (IsSerialPortReady()) {
                // Both buffers are discarded before closing, so bytes still queued for writing are
                // dropped rather than sent.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                _serialPort.Close();
            }
            else
                GameConsole.Log("[MotionVR] Erreur SerialPort already closed", "", MotionVR_Manager.Verbose);
            
            // The reference is cleared whether or not the port was open, so a port object that
            // exists but is closed is released too.
            _serialPort = null;
            GameConsole.Log("[MotionVR] SerialPort closed", "", MotionVR_Manager.Verbose);
        }

        /*
         * Closure methods
         */
        public override void ForcedClosure() {
            CloseSerialPort();
        }

        public override bool QuitAllowed(bool silentMode = false) {
            if (MotionVR_Manager.IsEmergencyStop()) {
                if (!silentMode)
                    GameConsole.Log("[MotionVR] Authorized closure", "Emergency stop", MotionVR_Manager.Verbose);
                
                // On emergency stop the port is closed at once and quitting is allowed, whatever
                // state the machine is in.
                ForcedClosure();
                return true;
            }
            
            // Otherwise quitting is refused while the manager reports the platform found and a
            // state machine exists; it is allowed as soon as either is false.
            if (MotionVR_Manager.IsFound() && _stateMachine != null) {
                if (!silentMode)
                    GameConsole.Log("[MotionVR] Blocked closure", "Homing needed", MotionVR_Manager.Verbose);

                return false;
            }

            if (!silentMode)
                GameConsole.Log("[MotionVR] Authorized closure", "Homing ended", MotionVR_Manager.Verbose);
            
            return true;
        }
    }

    public abstract class MotionVRState : Solvira.Utility.StateMachine.State {
        /*
         * Getters & Setters
         */
        public virtual Solvira.Device.Platform.State GetState() {
            // The integer from GetStateID is cast straight to the platform State enum, so each
            // PlatformState value returned is read as the State with the same number.
            return (Solvira.Device.Platform.State)GetStateID();
        }
    }

    public class MotionVRState_Research : MotionVRState {
        /*
         * Attributes
         */
        private float duration = 15.0f;
        private Stopwatch timer;
        private float lastResearchTime;

        /*
         * Override
         */
        public override void Enter() {
            GameConsole.Log("[MotionVR] Enter State_Research", "", MotionVR_Manager.Verbose);
            timer = new Stopwatch();
            timer.Start();
            // Zero marks that no attempt has been made yet, so the first Process call tries to
            // open the port straight away.
            lastResearchTime = 0.0f;

            // Check if the COM device is found
            if (SerialPort.GetPortNames().ToList().Find(x => x.Contains("COM" + 8)) == null)
                GameConsole.LogWarning("[MotionVR] Can't find any device connected to the serial port COM" + 8,
                    "Waiting for connection...", MotionVR_Manager.Verbose);
        }

        /// <summary>
        /// Shutdown is checked before the timeout, so closure wins when both apply. The 15 s limit
        /// only ends the search when the manager's usage is Optionnal; under any other usage that
        /// reaches here, the search goes on indefinitely.
        /// </summary>
        public override Solvira.Utility.StateMachine.State Process() {
            // Force closure
            if (MotionVR_Manager.IsShutdownInProgress())
                return new MotionVRState_Closure();

            // Timer
            if (MotionVR_Manager.Instance.usage == Usage.Optionnal)
                // If can't find the platform, check the duration                
                if (timer.Elapsed.TotalSeconds > duration) {
                    GameConsole.LogWarning("[MotionVR] Timeout", "Can't open the serial port COM8.",
                        MotionVR_Manager.Verbose);
                    return new Stop(PlatformErrorCode.Research);
                }

            // Periodic research 2 times sec
            if (lastResearchTime <= 0.0f ||
                Mathf.Abs(lastResearchTime - (float)timer.Elapsed.TotalSeconds) >= 0.5f) {

                // Update state
                lastResearchTime = (float)timer.Elapsed.TotalSeconds;

                // Open serial port
                DynamicPlatformDevice_MotionVR.Current.OpenSerialPort(8);

                // If port have been opened, enter in Initialisation state
                if (DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady()) {
                    // Attempts are spaced at least 0.5 s apart, for example at 0.0, 0.5 and 1.0 s,
                    // and the move to initialization happens only after an open has actually
                    // succeeded on COM8.
                    return new MotionVRState_Initialization();
                }
            }

            return base.Process();
        }

        public override void Exit() {
            GameConsole.Log("[MotionVR] Exit State_Research", "", MotionVR_Manager.Verbose);
        }

        /*
         * Getters & Setters
         */
        public override int GetStateID() {
            return (int)PlatformState.MotionVR_Research;
        }
    }

    public class MotionVRState_Initialization : MotionVRState {
        /*
         * Attributes
         */
        private float duration = 5.0f;
        private Stopwatch timer;

        /*
         * Override
         */
        public override void Enter() {
            GameConsole.Log("[MotionVR] Enter State_Initialization", "", MotionVR_Manager.Verbose);

            // MotionVR
            PatientManager.Settings.DeviceSettings.MotionVRDetected();
            
            // Init platform
            timer = new Stopwatch();
            timer.Start();
            try {
                // Speed is set to 0.02 of maximum before the neutral pose is sent, so the move to
                // neutral is slow. A failed send here is only logged, and Process keeps resending
                // neutral for 5 s anyway.
                DynamicPlatformDevice_MotionVR.Current.SendInitToMotionVR(0.02f);

                // Zero pitch, roll and heave give 0.125 on every cylinder in GetCylinderSize, sent
                // as 9FFF.
                DynamicPlatformDevice_MotionVR.Current.SendLogicialModifiersToMotionVR(new LogicalModifiers(0.0f, 0.0f, 0.0f));
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Exception catched on platfrom intialization", exception, true);
            }
        }

        /// <summary>
        /// Once 5 s have passed since Enter, the state moves to running before the emergency and
        /// shutdown checks, so either one raised in that frame is caught by the running state on
        /// its next call.
        /// </summary>
        public override Solvira.Utility.StateMachine.State Process() {
            // Neutral is resent on every frame, after the emergency-stop and shutdown checks, so
            // an exception from the send can't hold those transitions back.
            if (timer.Elapsed.TotalSeconds > duration)
                return new MotionVRState_Running();

            if (MotionVR_Manager.IsEmergencyStop())
                return new MotionVRState_EmergencyStop();

            if (MotionVR_Manager.IsShutdownInProgress())
                return new MotionVRState_Closure();

            // This goes through SendLogicialModifiersToMotionVR rather than Send, so it is not
            // blocked by the emergency or shutdown flags, and it updates the manager's recorded
            // sent modifiers.
            DynamicPlatformDevice_MotionVR.Current.SendLogicialModifiersToMotionVR(new LogicalModifiers(0.0f, 0.0f, 0.0f));

            return base.Process();
        }

        /// <summary>
        /// Full speed is restored on any exit, including an exit into emergency stop or closure.
        /// A failed send is only logged, so the exit still happens.
        /// </summary>
        public override void Exit() {
            try {
                DynamicPlatformDevice_MotionVR.Current.SendInitToMotionVR(1.0f);
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Exception catched on platfrom intialization", exception, true);
            }

            GameConsole.Log("[MotionVR] Exit State_Initialization", "", MotionVR_Manager.Verbose);
        }

        /*
         * Getters & Setters
         */
        public override int GetStateID() {
            return (int)PlatformState.MotionVR_Initialization;
        }
    }

    public class MotionVRState_Running : MotionVRState {
        /*
         * Override
         */
        public override void Enter() {
            GameConsole.Log("[MotionVR] Enter State_Running", "", MotionVR_Manager.Verbose);
        }

        /// <summary>
        /// Running sends no frames of its own. It checks for emergency stop and then shutdown, and
        /// keeps the link open.
        /// </summary>
        public override Solvira.Utility.StateMachine.State Process() {
            try {
                if (MotionVR_Manager.IsEmergencyStop())
                    return new MotionVRState_EmergencyStop();

                if (MotionVR_Manager.IsShutdownInProgress())
                    return new MotionVRState_Closure();

                // While the port is down, a reopen is tried on every call, without the 0.5 s
                // spacing used in the search state.
                if (!DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady()) {
                    DynamicPlatformDevice_MotionVR.Current.OpenSerialPort(8);
                }
            }
            catch (Exception) {
                // Any exception from the checks or the reopen closes and clears the port; the
                // state stays Running and a later call tries to reopen.
                DynamicPlatformDevice_MotionVR.Current.CloseSerialPort();

                GameConsole.LogError("[MotionVR] Connection lost", "", true);
            }

            return base.Process();
        }

        public override void Exit() {
            GameConsole.Log("[MotionVR] Exit State_Running", "", MotionVR_Manager.Verbose);
        }

        /*
         * Getters & Setters
         */
        public override int GetStateID() {
            // The reported ID follows the port, so the same state object shows as ready or lost
            // without any transition.
            return DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady()
                ? (int)PlatformState.MotionVR_Ready
                : (int)PlatformState.MotionVR_Lost;
        }
    }

    public class MotionVRState_Closure : MotionVRState {
        /*
         * Attributes
         */
        private float duration = 7.0f; // maximum duration in seconds
        private Stopwatch timer;

        /*
         * Override
         */
        public override void Enter() {
            GameConsole.Log("[MotionVR] Enter State_Closure", "Release version", MotionVR_Manager.Verbose);

            try {
                // A port that was lost or closed is reopened first; then speed is set to 0.02 and
                // all cylinders are sent to 40958.
                if (!DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady())
                    DynamicPlatformDevice_MotionVR.Current.OpenSerialPort(8);

                // Set "emergency" speed
                DynamicPlatformDevice_MotionVR.Current.SendInitToMotionVR(0.02f);

                DynamicPlatformDevice_MotionVR.Current.SendLogicalValuesToMotionVR(new int[] { 40958, 40958, 40958, 40958 });
            }
            catch (Exception exception) {
                GameConsole.LogException("[MotionVR] Exception catched on platform closure", exception, true);
            }

            // The 7 s limit is timed from after the reopen and the initial sends, so time spent
            // opening the port is not counted.
            timer = new Stopwatch();
            timer.Start();
        }

        public override Solvira.Utility.StateMachine.State Process() {
            // Closure ends with a Quit carrying BadExit both when 7 s have passed and as soon as
            // the port is not ready, including when the reopen in Enter failed.
            if (timer.Elapsed.TotalSeconds > duration ||
                !DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady())
                return new Quit(PlatformErrorCode.BadExit);

            // For the first third of 7 s, about 2.33 s, all cylinders are held at 40958 (9FFE, one
            // below the 40959 neutral value). After that, 0 is sent, which the 512 clamp turns
            // into 0200, the lowest value ever sent.
            if (timer.Elapsed.TotalSeconds < (duration / 3.0f)) {
                DynamicPlatformDevice_MotionVR.Current.SendLogicalValuesToMotionVR(new int[] { 40958, 40958, 40958, 40958 });
            }
            else {
                DynamicPlatformDevice_MotionVR.Current.SendLogicalValuesToMotionVR(new int[] { 0, 0, 0, 0 });
            }

            return base.Process();
        }

        public override void Exit() {
            GameConsole.Log("[MotionVR] Exit State_Closure", "", MotionVR_Manager.Verbose);

            // The port is closed only if still open; a port already dropped needs nothing more
            // here.
            if (DynamicPlatformDevice_MotionVR.Current.IsSerialPortReady()) {
                DynamicPlatformDevice_MotionVR.Current.CloseSerialPort();
            }
        }

        /*
         * Getters & Setters
         */
        public override int GetStateID() {
            return (int)PlatformState.MotionVR_Closure;
        }
    }

    public class MotionVRState_EmergencyStop : MotionVRState {
        /// <summary>
        /// Makes the slow speed go out once per entry into this state instead of on every frame.
        /// </summary>
        private bool _slowModeEnabled = false;
        
        public override Solvira.Utility.StateMachine.State Process() {
            var overridedHeight = MotionVR_Manager.GetEmergencyOverridedHeight();

            // With no override height from the manager, this state sends nothing.
            if (overridedHeight != null) {
                if (!_slowModeEnabled) {
                    DynamicPlatformDevice_MotionVR.Current.SendInitToMotionVR(0.02f);
                    _slowModeEnabled = true;
                    GameConsole.Log("[MotionVR] Emergency movement required, set speed to 0.02%", "", MotionVR_Manager.Verbose);
                }

                // The override height, clamped to 0–1, is used directly as the logical value for
                // all four cylinders, bypassing GetCylinderSize: 0.25 × 65535 = 16383.75 rounds to
                // 16384 (4000), and 1.0 gives 65535, clamped to 64511 when sent.
                int __hexIndexValue =
                    Mathf.RoundToInt(Mathf.Clamp01(overridedHeight.Value) * 65535.0f);

                DynamicPlatformDevice_MotionVR.Current.SendLogicalValuesToMotionVR(
                        new int[] { __hexIndexValue, __hexIndexValue, __hexIndexValue, __hexIndexValue });
            }

            return base.Process();
        }

        public override int GetStateID() {
            return (int)PlatformState.MotionVR_Emergency;
        }
    }
}
