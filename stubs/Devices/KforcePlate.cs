// Stands in for a KFORCE force plate: answers its name and streams load frames at 75 Hz.
namespace Stubs.Devices
{
    using System;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Text;

    /// <summary>
    /// Answers the name command with its name and, between the start and stop dataflow commands,
    /// writes a 17-byte frame about every 13.333 ms from the four loads set through SetLoads. The
    /// frequency and protocol command bytes are read but get no reply or other effect. Each load is
    /// sent as its value times 10000, held between 0 and 0xFFFFFF.
    /// </summary>
    public class KforcePlate : SerialDevice
    {
        public const byte GET_NAME = 0x4E;
        public const byte START_DATAFLOW = 0x53;
        public const byte STOP_DATAFLOW = 0x50;
        public const byte SET_FREQUENCY_75HZ = 0x46;
        public const byte START_SOLVIRA_PROTOCOL = 0x56;

        private const double FramePeriodMilliseconds = 13.333;
        private const int TickWrap = 0x4949;
        private static readonly int s_ticksPerFrame = (int)Math.Round(FramePeriodMilliseconds / 0.010660413);

        private readonly string _name;
        private readonly float[] _loads = new float[4];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _nextFrame;
        private int _tick;

        public KforcePlate(string path, string name)
            : base(path, 9600, StopBits.One, 2)
        {
            _name = name;
        }

        public bool Streaming { get; private set; }

        /// <summary>
        /// The four loads: rear-left, rear-right, front-right, front-left.
        /// </summary>
        public float[] Loads
        {
            get
            {
                lock (_loads)
                {
                    return (float[])_loads.Clone();
                }
            }
        }

        public void SetLoads(float rearLeft, float rearRight, float frontRight, float frontLeft)
        {
            lock (_loads)
            {
                _loads[0] = rearLeft;
                _loads[1] = rearRight;
                _loads[2] = frontRight;
                _loads[3] = frontLeft;
            }
        }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                switch (data[i])
                {
                    case GET_NAME:
                        Write(Encoding.ASCII.GetBytes(_name));
                        break;
                    case START_DATAFLOW:
                        if (!Streaming)
                        {
                            Streaming = true;
                            _nextFrame = _clock.Elapsed.TotalMilliseconds;
                            Tell(_name + ": streaming on");
                        }
                        break;
                    case STOP_DATAFLOW:
                        if (Streaming)
                        {
                            Streaming = false;
                            Tell(_name + ": streaming off");
                        }
                        break;
                }
            }
        }

        protected override void Tick()
        {
            double now = _clock.Elapsed.TotalMilliseconds;
            if (!Streaming || now < _nextFrame)
            {
                return;
            }
            _nextFrame = Math.Max(_nextFrame + FramePeriodMilliseconds, now);

            // FF FF FE, the tick, then rear-left, rear-right, front-right, front-left, each load x 10000.
            byte[] frame = new byte[17];
            frame[0] = 0xFF;
            frame[1] = 0xFF;
            frame[2] = 0xFE;
            frame[3] = (byte)(_tick >> 8);
            frame[4] = (byte)_tick;
            float[] loads = Loads;
            for (int i = 0; i < 4; i++)
            {
                int value = (int)Math.Round(Math.Min(Math.Max(loads[i] * 10000.0, 0), 0xFFFFFF));
                frame[5 + 3 * i] = (byte)(value >> 16);
                frame[6 + 3 * i] = (byte)(value >> 8);
                frame[7 + 3 * i] = (byte)value;
            }
            _tick = (_tick + s_ticksPerFrame) % TickWrap;
            Write(frame);
        }
    }
}
