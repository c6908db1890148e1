/*
 * Probes one serial port for a force plate. Start opens the port at 9600 baud, 8N1, and runs a
 * thread that asks the device for its name and reads the reply one character at a time. That text
 * is checked against the left and right plate names. A match fires the matching callback and
 * leaves the port open for the caller to take through GetSerialPort. A wrong name, a timeout or an
 * error fires the invalid-port callback and closes the port. Each probe sits in a static registry
 * from construction until it matches or closes, and CloseAll and OpenedOnPort read that registry.
 * Callbacks run on the probe thread, except when opening the port fails.
 */
namespace Solvira.Device.Platform.Internal.StaticVR
{
    using UnityEngine;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using Solvira.Utility;

    public class KFORCEResearch
    {
        private string _portName;
        private SerialPort _serialPort;
        private Thread _thread;
        /// <summary>
        /// Last result of NameMatch, set by the read loop's condition.
        /// </summary>
        private MatchCode _matchResult;

        private Action<KFORCEResearch, Exception> _invalidPortCallback;
        private Action<KFORCEResearch> _leftPlatformFoundCallback;
        private Action<KFORCEResearch> _rightPlatformFoundCallback;

        /// <summary>
        /// Probes not yet matched or closed; every access locks the list itself.
        /// </summary>
        private static List<KFORCEResearch> s_instances = new List<KFORCEResearch>();

        /// <summary>
        /// Characters received since GET_NAME was sent.
        /// </summary>
        private string _receivedName = "";

        private enum MatchCode
        {
            Invalid = -1,
            Searching = 0,
            LeftPlatformFound = 1,
            RightPlatformFound = 2
        }

        /// <summary>
        /// Registers the probe without touching the port; Start must follow for anything to happen.
        /// </summary>
        public KFORCEResearch(string portName
            , Action<KFORCEResearch, Exception> invalidPortCallback
            , Action<KFORCEResearch> leftPlatformFoundCallback
            , Action<KFORCEResearch> rightPlatformFoundCallback)
        {
            _portName = portName;
            _receivedName = "";
            _invalidPortCallback = invalidPortCallback;
            _leftPlatformFoundCallback = leftPlatformFoundCallback;
            _rightPlatformFoundCallback = rightPlatformFoundCallback;

            lock (s_instances)
            {
                s_instances.Add(this);
            }
        }

        public void Start()
        {
            _serialPort = new SerialPort(_portName);

            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;

            // Each ReadByte or write fails with TimeoutException after 2 seconds without progress.
            _serialPort.ReadTimeout = 2000;
            _serialPort.WriteTimeout = 2000;

            _serialPort.DtrEnable = true;

            try
            {
                _serialPort.Open();
            }
            catch (Exception e)
            {
                // A port that cannot open ends the probe here on the calling thread, and no thread
                // is started.
                _invalidPortCallback.Invoke(this, e);
                return;
            }
            _thread = new Thread(Thread);
            _thread.Start();
        }

        public void Thread()
        {
            ClearBuffer();
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.GET_NAME);

            _receivedName = "";

            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            try
            {
                // Reads until the name matches, is ruled out or 5 seconds pass. The time check
                // runs after each byte, and a ReadByte can block up to its 2-second timeout, so
                // the loop can end up to about 7 seconds after it started.
                while ((_matchResult = NameMatch()) == MatchCode.Searching)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        throw new Exception("Closed serial port");

                    _receivedName += ((char)_serialPort.ReadByte()).ToString();

                    // Ends the loop once Close has cleared _thread.
                    if (_thread == null || !_thread.IsAlive)
                        throw new Exception("Thread closed");
                    if (stopwatch.Elapsed.TotalSeconds > 5)
                        throw new TimeoutException();
                }

                switch (_matchResult)
                {
                    case MatchCode.LeftPlatformFound:
                        _leftPlatformFoundCallback.Invoke(this);
                        // After a match the probe leaves the registry but keeps its port open,
                        // handing the port to the callback's owner.
                        Pop();
                        return;

                    case MatchCode.RightPlatformFound:
                        _rightPlatformFoundCallback.Invoke(this);
                        Pop();
                        return;

                    default:
                        // Invalid means more than 50 characters, or text that is part of neither
                        // name.
                        _invalidPortCallback.Invoke(this, new Exception("Target names doesn't match with received : " + _receivedName));
                        Close();
                        return;
                }
            }
            catch (TimeoutException exception)
            {
                GameConsole.LogException($"[StaticVR-Research] Thread Timeout on port {_portName}", exception, true);
                _invalidPortCallback.Invoke(this, exception);
            }
            catch (ThreadAbortException exception)
            {
                // ThreadAbortException is raised again at the end of this catch, so the Close
                // below does not run; the aborting Close handles the port.
                GameConsole.LogException($"[StaticVR-Research] Thread aborted on port {_portName}", exception, true);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                GameConsole.LogException($"[StaticVR-Research] Unexpected exception on port {_portName}", exception, true);
                _invalidPortCallback.Invoke(this, exception);
            }
            stopwatch.Stop();
            Close();
        }

        /// <summary>
        /// Checks in order: more than 50 characters is invalid, containing the left name and then
        /// the right name is a match, and text still part of either name keeps the search going.
        /// Anything else is invalid. Example: a stray byte ahead of the name makes the text part of
        /// neither name, so the probe fails at once.
        /// </summary>
        private MatchCode NameMatch()
        {
            if (_receivedName.Length > 50)
                return MatchCode.Invalid;

            if (_receivedName.Contains(ForcePlateDevice_KFORCEPlates.KFORCEPlateL))
                return MatchCode.LeftPlatformFound;

            if (_receivedName.Contains(ForcePlateDevice_KFORCEPlates.KFORCEPlateR))
                return MatchCode.RightPlatformFound;

            if (ForcePlateDevice_KFORCEPlates.KFORCEPlateL.Contains(_receivedName)
                || ForcePlateDevice_KFORCEPlates.KFORCEPlateR.Contains(_receivedName))
            {
                return MatchCode.Searching;
            }
            return MatchCode.Invalid;
        }

        private void ClearBuffer()
        {
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            // Stops any running stream, then drains what arrived during the next 100 ms so stream
            // bytes don't get mixed into the name. Under Mono, ReadExisting waits for a byte until
            // the read timeout and throws when none came, so it only runs when bytes are there.
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.STOP_DATAFLOW);
            System.Threading.Thread.Sleep(100);
            if (_serialPort.BytesToRead > 0)
                _serialPort.ReadExisting();
        }

        public string GetPortName()
        {
            return _portName;
        }

        public SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// Removes the probe from the registry without closing its port.
        /// </summary>
        private void Pop()
        {
            lock (s_instances)
            {
                if (s_instances.Contains(this))
                {
                    s_instances.Remove(this);
                }
            }
        }

        /// <summary>
        /// Each step checks its field first, so repeated calls do nothing more.
        /// </summary>
        public void Close()
        {
            if (_thread != null)
            {
                // A probe closing from its own thread after a failure is not aborted, so the port
                // is still closed and the probe removed below.
                if (_thread != System.Threading.Thread.CurrentThread)
                    _thread.Abort();
                _thread = null;
            }

            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                }
                _serialPort = null;
            }

            lock (s_instances)
            {
                if (s_instances.Contains(this))
                {
                    s_instances.Remove(this);
                }
            }
        }

        /// <summary>
        /// Walks backwards because each Close removes its probe from the list; the lock is
        /// re-entrant on this thread, so Close can take it again.
        /// </summary>
        public static void CloseAll()
        {
            lock (s_instances)
            {
                for (int i = s_instances.Count - 1; i >= 0; i--)
                {
                    if (s_instances.Count > i && s_instances[i] != null)
                    {
                        s_instances[i].Close();
                    }
                }
            }
        }

        /// <summary>
        /// True when any registered probe uses this port name; matched and closed probes have left
        /// the registry and do not count.
        /// </summary>
        public static bool OpenedOnPort(string portName)
        {
            lock (s_instances)
            {
                for (int i = s_instances.Count - 1; i >= 0; i--)
                {
                    if (s_instances.Count > i && s_instances[i] != null && s_instances[i]._portName == portName)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
