/*
 * Drives one force plate over a serial port that is already open and configured. The constructor
 * starts a reader thread that sends the start-up commands, then reads the port byte by byte. It
 * cuts the stream into frames and pushes each decoded sample into a time-ordered buffer. Getters
 * on other threads read that buffer, subtract the side's stored baseline and turn the four corner
 * loads into a weight or a centre of pressure. _dataFlow gates the CoP getters and keeps the
 * reader loop running, so StopDataFlow or Close ends the thread after its current read. The
 * thread's cleanup and Close share _closeLock to close the port.
 */
namespace Solvira.Device.Platform.Internal.StaticVR
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using UnityEngine;
    using Solvira.PatientManager.Settings;
    using Solvira.Utility;

    [Serializable]
    public class KFORCEPlate
    {
        private SerialPort _serialPort;

        /// <summary>
        /// Selects which baseline GetBaseline reads and which setting Tare writes.
        /// </summary>
        private Side _side;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0052:Remove unread private members", Justification = "<à valider>")]
        private bool _dataFlow;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0052:Remove unread private members", Justification = "<à valider>")]
        private bool _isInitialized;

        /// <summary>
        /// Time of the last START_DATAFLOW sent; the reader loop sends it again once more than 30
        /// seconds have passed.
        /// </summary>
        private DateTime _lastWakeUpSent;

        private Thread _thread;

        /// <summary>
        /// Tick counter of the last decoded frame, passed by ref to TickInformation; -1 makes the
        /// next frame its own time reference.
        /// </summary>
        private int _previousTick = -1;
        /// <summary>
        /// Wall-clock time at which the last frame was decoded; null until the first frame.
        /// </summary>
        private DateTime? _previousDateTime;

        /// <summary>
        /// Base for the sample buffer: these defaults store nothing and always answer with a fresh
        /// all-zero sample stamped with the current time.
        /// </summary>
        public class Smoothing
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0060:Supprimer le paramètre inutilisé", Justification = "<à valider>")]
            public virtual void AddTickInformation(TickInformation tickInformation)
            {
                // procedure is implemented in derivated class
            }

            public virtual TickInformation GetRawTickInformation()
            {
                return new TickInformation();
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0060:Supprimer le paramètre inutilisé", Justification = "<à valider>")]
            public virtual TickInformation GetSmoothedTickInformation(DateTime date)
            {
                return new TickInformation();
            }
        }

        [Serializable]
        public class SimpleSmoothing : Smoothing
        {
            /// <summary>
            /// Samples in arrival order; the list is also the lock object for each read and write,
            /// because the reader thread adds while getters read.
            /// </summary>
            private List<TickInformation> _tickInformations = new List<TickInformation>();

            /// <summary>
            /// Appends the sample, then drops samples from the front while the oldest is more than
            /// 20 seconds older than now by its realTime, so the buffer holds a sliding 20-second
            /// window.
            /// </summary>
            public override void AddTickInformation(TickInformation tickInformation)
            {
                lock (_tickInformations)
                {
                    _tickInformations.Add(tickInformation);
                    while (_tickInformations.Count > 0 && _tickInformations[0].GetAge().TotalSeconds > 20)
                        _tickInformations.RemoveAt(0);
                }
            }

            public override TickInformation GetRawTickInformation()
            {
                lock (_tickInformations)
                {
                    if (_tickInformations.Count == 0) return new TickInformation();
                    // Newest sample, or a fresh zero sample when the list is empty or its last
                    // entry is null.
                    return _tickInformations[^1] ?? new TickInformation();
                }
            }

            /// <summary>
            /// Returns the buffered state at 50 ms after the given date, interpolated between the
            /// two samples around that moment. Example: samples at 100 ms and 113 ms and a date of
            /// 57 ms give a target of 107 ms. The 100 ms sample is the latest one before it, so the
            /// result lerps the two with delta 7/13, about 0.54.
            /// </summary>
            public override TickInformation GetSmoothedTickInformation(DateTime date)
            {
                lock (_tickInformations)
                {
                    if (_tickInformations.Count == 0) return new TickInformation();

                    var dateWithLatency = date.AddSeconds(0.05f);

                    try
                    {
                        // When the target lies past the newest sample, the newest is returned as
                        // it is, with no extrapolation.
                        if (_tickInformations[^1].GetDate() < dateWithLatency)
                            return _tickInformations[^1];

                        // Walks back from the second newest sample to the latest one before the
                        // target; that sample and its successor bracket the target.
                        for (int i = _tickInformations.Count - 2; i >= 0; i--)
                            if (_tickInformations[i].GetDate() < dateWithLatency)
                                return TickInformation.DateLerp(_tickInformations[i], _tickInformations[i + 1], dateWithLatency);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }

                    // Reached when every sample is at or after the target, or after a logged
                    // exception; the newest sample is returned instead.
                    return GetRawTickInformation();
                }
            }
        }

        /// <summary>
        /// Written by the reader thread and read by the getters, each under the buffer's lock.
        /// </summary>
        private readonly SimpleSmoothing _smoothing = new SimpleSmoothing();

        /// <summary>
        /// Two-digit hex text of each byte read since the last frame cut; only the reader thread
        /// uses it.
        /// </summary>
        private readonly List<string> _receivedHexStrings = new List<string>();

        /// <summary>
        /// Held by the thread's cleanup and by Close, so one never closes the port under the other.
        /// </summary>
        private readonly object _closeLock = new object();

        public enum Side
        {
            Left,
            Right
        }

        /// <summary>
        /// Stores the port and side, seeds the buffer with the side's baseline and starts the
        /// reader thread at once.
        /// </summary>
        public KFORCEPlate(SerialPort serialPort, Side side)
        {
            _isInitialized = false;
            _serialPort = serialPort;
            _side = side;
            _dataFlow = false;
            _lastWakeUpSent = DateTime.Now;

            _smoothing.AddTickInformation(GetBaseline());

            _thread = new Thread(Thread);
            _thread.Start();
        }

        private void Thread()
        {
            try
            {
                GameConsole.Log($"[StaticVR - {_side}] Thread opened", $"Port : " + (_serialPort != null ? (_serialPort.IsOpen ? _serialPort.PortName : "closed") : "null"), StaticVR_Manager.Verbose);

                // Start-up commands are spaced 100 ms apart in this order: stop any running
                // stream, set 75 Hz, start the protocol, start the stream.
                System.Threading.Thread.Sleep(100);
                StopDataFlow();
                System.Threading.Thread.Sleep(100);
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.SET_FREQUENCY_75HZ);
                System.Threading.Thread.Sleep(100);
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_SOLVIRA_PROTOCOL);
                System.Threading.Thread.Sleep(100);
                StartDataFlow();

                // Drops bytes left from an earlier run, so frame cutting starts from fresh input.
                _receivedHexStrings.Clear();
                // Each pass reads one byte; ReadDataFlow yields a sample only when that byte
                // completes a frame, otherwise null.
                while (_dataFlow)
                {
                    TickInformation tickInformation = ReadDataFlow();
                    if (tickInformation != null)
                    {
                        _smoothing.AddTickInformation(tickInformation);
                    }

                    // The _dataFlow check skips the resend when a stop arrived during the read.
                    if (_dataFlow && (DateTime.Now - _lastWakeUpSent).TotalSeconds > 30)
                    {
                        WakeUp();
                    }
                }
            }
            catch (ThreadAbortException exception)
            {
                // Aborts and I/O errors during shutdown are not reported; any other exception type
                // is always reported.
                if (!StaticVR_Manager.IsShutdownInProgress())
                {
                    GameConsole.LogException($"[StaticVR - {_side}] Unexpected {exception.GetType()} catched on thread", exception, true);
                }
            }
            catch (System.IO.IOException exception)
            {
                Debug.LogException(exception);
                if (!StaticVR_Manager.IsShutdownInProgress())
                {
                    GameConsole.LogException($"[StaticVR - {_side}] Unexpected {exception.GetType()} catched on thread", exception, true);
                }
            }
            catch (Exception exception)
            {
                GameConsole.LogException($"[StaticVR - {_side}] Unexpected {exception.GetType()} catched on thread", exception, true);
            }

            // Closes the port when the loop ends or fails, unless Close has already cleared it;
            // the shared lock keeps the two from closing it together.
            lock (_closeLock)
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    StopDataFlow();
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                    _serialPort = null;
                }
            }
            GameConsole.Log($"[StaticVR - {_side}] Thread closed", "", StaticVR_Manager.Verbose);
            // A null thread makes IsActive report false.
            _thread = null;
        }

        internal SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// Centre of pressure from the newest sample, mapped to -1..1 per axis: x from the Right
        /// share of the total load, y from the Front share. Example: after baseline subtraction, 30
        /// of a total 40 under Right gives 0.75, which maps to 0.5; an even split maps to 0.
        /// </summary>
        internal Vector2 GetRawCoP()
        {
            if (!_dataFlow)
            {
                return Vector2.zero;
            }

            TickInformation info = _smoothing.GetRawTickInformation()
                    - GetBaseline();
            // Totals under the manager's minimal weight give zero instead of a ratio over a
            // near-zero total.
            if (Mathf.Abs(info.GetTotalWeight()) < StaticVR_Manager.Instance.minimalWeight)
            {
                return Vector2.zero;
            }

            float x = info.GetWeight(PlatformWeightFlag.Right) / info.GetTotalWeight();
            float y = info.GetWeight(PlatformWeightFlag.Front) / info.GetTotalWeight();

            return new Vector2(x, y) * 2f - Vector2.one;
        }

        /// <summary>
        /// Same mapping as GetRawCoP, applied to the sample interpolated for the given date.
        /// </summary>
        internal Vector2 GetCoP(DateTime date)
        {
            if (!_dataFlow)
            {
                return Vector2.zero;
            }

            TickInformation info = _smoothing.GetSmoothedTickInformation(date)
                    - GetBaseline();
            if (Mathf.Abs(info.GetTotalWeight()) < StaticVR_Manager.Instance.minimalWeight)
            {
                return Vector2.zero;
            }

            float x = info.GetWeight(PlatformWeightFlag.Right) / info.GetTotalWeight();
            float y = info.GetWeight(PlatformWeightFlag.Front) / info.GetTotalWeight();

            return new Vector2(x, y) * 2f - Vector2.one;
        }

        /// <summary>
        /// Unlike the CoP getters, this does not check _dataFlow, so it still answers from the
        /// buffer after the stream stops.
        /// </summary>
        internal float GetWeight(DateTime date, PlatformWeightFlag flag)
        {
            TickInformation info = _smoothing.GetSmoothedTickInformation(date)
                    - GetBaseline();
            if (Mathf.Abs(info.GetTotalWeight()) < StaticVR_Manager.Instance.minimalWeight)
            {
                return 0;
            }
            return info.GetWeight(flag);
        }

        /// <summary>
        /// Newest sample without the baseline subtracted.
        /// </summary>
        internal TickInformation GetRawTickInformation()
        {
            return _smoothing.GetRawTickInformation();
        }

        internal float GetRawWeight(PlatformWeightFlag flag)
        {
            TickInformation info = _smoothing.GetRawTickInformation()
                    - GetBaseline();
            if (Mathf.Abs(info.GetTotalWeight()) < StaticVR_Manager.Instance.minimalWeight)
            {
                return 0;
            }
            return info.GetWeight(flag);
        }

        internal bool IsDataFlow()
        {
            // True while streaming and also before the first start, so a plate still in its
            // start-up sequence does not look stopped.
            return _dataFlow || !_isInitialized;
        }

        /// <summary>
        /// The thread calls this just before its read loop, so the flag is already true when the
        /// loop first checks it; this also restarts the 30-second wake-up timer.
        /// </summary>
        internal void StartDataFlow()
        {
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_DATAFLOW);
            _dataFlow = true;
            _lastWakeUpSent = DateTime.Now;
            _isInitialized = true;

            GameConsole.Log($"[StaticVR - {_side}] Data flow started", "", StaticVR_Manager.Verbose);
        }

        /// <summary>
        /// Resends the start command and resets the 30-second timer without touching either flag.
        /// </summary>
        internal void WakeUp()
        {
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_DATAFLOW);
            _lastWakeUpSent = DateTime.Now;
        }

        /// <summary>
        /// Send errors are swallowed so the flag is cleared even when the port is closed or null.
        /// </summary>
        internal void StopDataFlow()
        {
            try
            {
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.STOP_DATAFLOW);
            }
            catch (Exception) { }
            _dataFlow = false;
            GameConsole.Log($"[StaticVR - {_side}] Data flow stopped", "", StaticVR_Manager.Verbose);
        }

        /// <summary>
        /// Reads one byte and appends its hex text. Once more than four are held and the last three
        /// are FF FF FE, everything before them becomes a frame, and those three stay as the start
        /// of the next frame.
        /// </summary>
        private TickInformation ReadDataFlow()
        {
            string receivedHex = _serialPort.ReadByte().ToString("X2");
            _receivedHexStrings.Add(receivedHex);

            if (_receivedHexStrings.Count > 4 && _receivedHexStrings[^3] == "FF" && _receivedHexStrings[^2] == "FF" && _receivedHexStrings[^1] == "FE")
            {
                List<string> frameHexStrings = _receivedHexStrings.GetRange(0, _receivedHexStrings.Count - 3);
                _receivedHexStrings.RemoveRange(0, _receivedHexStrings.Count - 3);

                try
                {
                    // Only a 17-byte run starting with the FF FF FE marker is decoded; other runs,
                    // such as the bytes before the first marker, are dropped.
                    if (frameHexStrings.Count == 17 && frameHexStrings[0] == "FF" && frameHexStrings[1] == "FF" && frameHexStrings[2] == "FE")
                    {
                        // A local carries the previous time because a nullable field cannot be
                        // passed by ref; the constructor updates both references.
                        DateTime previousDate = _previousDateTime ?? DateTime.Now;
                        TickInformation tickInformation = new TickInformation(frameHexStrings, ref _previousTick, ref previousDate);
                        _previousDateTime = previousDate;
                        return tickInformation;
                    }
                }
                catch (Exception exception)
                {
                    GameConsole.LogException($"[StaticVR - {_side}] Exception catched on data extraction", exception, true);
                }
            }
            return null;
        }

        /// <summary>
        /// Stops the stream so the reader loop exits, then closes and clears the port under the
        /// same lock as the thread's cleanup; that cleanup then finds no port and skips its own
        /// close.
        /// </summary>
        internal void Close()
        {
            lock (_closeLock)
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    if (_dataFlow)
                    {
                        StopDataFlow();
                    }
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                }
                _serialPort = null;
            }
        }

        internal bool IsActive()
        {
            // Requires the reader thread still running, a port held, and the stream on or not yet
            // started.
            return _thread != null && _serialPort != null && (_dataFlow || !_isInitialized);
        }

        /// <summary>
        /// Baseline from device settings for this side, or 300 on each corner when none is set;
        /// Right also covers any other Side value.
        /// </summary>
        private TickInformation GetBaseline()
        {
            switch (_side)
            {
                case Side.Left:
                    return DeviceSettings.Singleton?.KFORCE?.leftBaseline ?? new TickInformation(300, 300, 300, 300);
                case Side.Right:
                default:
                    return DeviceSettings.Singleton?.KFORCE?.rightBaseline ?? new TickInformation(300, 300, 300, 300);
            }
        }

        /// <summary>
        /// Passes the newest raw sample, without baseline subtraction, to DeviceSettings as this
        /// side's baseline; other Side values do nothing.
        /// </summary>
        public void Tare()
        {
            switch (_side)
            {
                case Side.Left:
                    DeviceSettings.SetLeftBaseLine(_smoothing.GetRawTickInformation());
                    break;
                case Side.Right:
                    DeviceSettings.SetRightBaseLine(_smoothing.GetRawTickInformation());
                    break;
            }
        }
    }
}
