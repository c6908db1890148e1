/*
 * Runs a line-based request and answer exchange with an actuator over a serial port, and each
 * public operation runs on a pool thread through Task.Run. Initialize must succeed before SendData
 * or Close, because Request uses the port that Initialize creates and that Fail and ClosePort set
 * to null. Every exchange goes through Request, which holds a lock so that a command and its
 * answer stay paired when tasks overlap. Failures go through Fail, which records the failure,
 * marks the connection lost and closes the port.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    /// <summary>
    /// Serial link to the SCN6 actuator: one text line per command ("HELLO", "SPEED n", "MOVE n",
    /// "STOP", "POS"), each acknowledged by one line.
    /// </summary>
    public class SCN6_SocketCommunication
    {
        public enum MessageType { SetSpeedSCN6, MoveSCN6, StopMoveSCN6 }

        /// <summary>
        /// Read and write timeouts in milliseconds, so a silent actuator makes ReadLine throw after
        /// 2 s instead of blocking forever.
        /// </summary>
        private const int TIMEOUT = 2000;
        /// <summary>
        /// Seconds that Close waits for the actuator to report position 0.
        /// </summary>
        private const float HOMING_DURATION = 60f;

        private SerialPort _serialPort;
        /// <summary>
        /// Serializes Request so that one task's command is never interleaved with another task's
        /// answer.
        /// </summary>
        private readonly object _lock = new object();

        public bool FailureHappened { get; private set; } = false;
        public State State { get; private set; } = State.Disconnected;

        /// <summary>
        /// Opens COM&lt;portIndex&gt; and checks that the actuator answers.
        /// </summary>
        public Task<string> Initialize(ushort portIndex)
        {
            return Task.Run(() =>
            {
                // The device-namespace prefix lets Windows open ports above COM9 as well; for
                // example, portIndex 3 gives \\.\COM3.
                string port = "\\\\.\\COM" + portIndex;
                try
                {
                    State = State.Initialization;
                    _serialPort = new SerialPort(port, 38400, Parity.None, 8, StopBits.One);
                    _serialPort.ReadTimeout = TIMEOUT;
                    _serialPort.WriteTimeout = TIMEOUT;
                    // Commands and answers end with a single line feed, and ReadLine waits for it.
                    _serialPort.NewLine = "\n";
                    _serialPort.Open();
                    // Drops bytes already buffered, so the first ReadLine reads the reply to
                    // HELLO.
                    _serialPort.DiscardInBuffer();

                    string answer = Request("HELLO");
                    // Any trimmed answer other than exactly "SCN6" counts as a failed handshake
                    // and goes to the catch below.
                    if (answer != "SCN6")
                        throw new CommunicationException("Unexpected answer : " + answer);

                    State = State.Running;
                    return "[SCN6] Actuator ready on " + port;
                }
                catch (Exception exception)
                {
                    // Fail leaves _serialPort null and State ConnectionLost, and the task still
                    // completes normally with a message rather than faulting.
                    Fail();
                    return "[SCN6] Can't open " + port + " : " + exception.Message;
                }
            });
        }

        /// <summary>
        /// True once the actuator acknowledges; false, with FailureHappened, on an error or a
        /// time-out.
        /// </summary>
        public Task<bool> SendData(MessageType type, string value)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Any answer other than "OK", as well as a timeout or an I/O exception, falls
                    // through to Fail.
                    if (Request(ToCommand(type, value)) == "OK")
                        return true;
                }
                catch (Exception)
                {
                }
                Fail();
                return false;
            });
        }

        /// <summary>
        /// An emergency stops the actuator at once; otherwise it goes back to position 0 first.
        /// Then the port is closed.
        /// </summary>
        public Task<string> Close(bool emergency)
        {
            return Task.Run(() =>
            {
                string result;
                try
                {
                    if (emergency)
                    {
                        Request("STOP");
                        result = "Stopped";
                    }
                    else
                    {
                        // Homing commands position 0, then polls POS every 100 ms until the answer
                        // is exactly "POS 0" or 60 s have passed.
                        Request("MOVE 0");
                        Stopwatch timer = Stopwatch.StartNew();
                        while (Request("POS") != "POS 0" && timer.Elapsed.TotalSeconds < HOMING_DURATION)
                            System.Threading.Thread.Sleep(100);
                        // The outcome is judged by elapsed time, so a loop that ran the full 60 s
                        // reads as a timeout.
                        result = timer.Elapsed.TotalSeconds < HOMING_DURATION ? "Homing done" : "Homing timeout";
                    }
                }
                catch (Exception exception)
                {
                    // Any exception, including one from a port already closed by Fail, still
                    // reaches ClosePort below.
                    result = "Closed after error : " + exception.Message;
                }
                ClosePort();
                // Close always ends in Disabled, even after an error, and it does not set
                // FailureHappened.
                State = State.Disabled;
                return result;
            });
        }

        /// <summary>
        /// For example, (MoveSCN6, "1200") gives "MOVE 1200". StopMoveSCN6 gives "STOP" and ignores
        /// value.
        /// </summary>
        private static string ToCommand(MessageType type, string value)
        {
            switch (type)
            {
                case MessageType.SetSpeedSCN6:
                    return "SPEED " + value;
                case MessageType.MoveSCN6:
                    return "MOVE " + value;
                default:
                    return "STOP";
            }
        }

        private string Request(string command)
        {
            lock (_lock)
            {
                _serialPort.WriteLine(command);
                // Trim removes a trailing carriage return or spaces, so the exact comparisons with
                // "OK", "SCN6" and "POS 0" still match.
                return _serialPort.ReadLine().Trim();
            }
        }

        private void Fail()
        {
            FailureHappened = true;
            State = State.ConnectionLost;
            ClosePort();
        }

        private void ClosePort()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();
            }
            catch (Exception)
            {
            }
            // With the field null, a second call such as Close after Fail does nothing.
            _serialPort = null;
        }
    }
}
