// Stands in for the SCN6 surge actuator on COM9: a line protocol of our own, 38400 8N1.
namespace Stubs.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Text;

    public class SurgeActuator : SerialDevice
    {
        private const double UpdateMilliseconds = 20;
        private const double ShowMilliseconds = 250;

        private readonly StringBuilder _line = new StringBuilder();
        private readonly List<string> _receivedCommands = new List<string>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _position;
        private double _lastUpdate;
        private double _lastShown;

        public SurgeActuator(string path)
            : base(path, 38400, StopBits.One, 20)
        {
            Speed = 1000;
        }

        public int Position => (int)Math.Round(_position);

        public int Target { get; private set; }

        /// <summary>
        /// Position units per second.
        /// </summary>
        public int Speed { get; private set; }

        public List<string> ReceivedCommands()
        {
            lock (_receivedCommands)
            {
                return new List<string>(_receivedCommands);
            }
        }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (data[i] != '\n')
                {
                    _line.Append((char)data[i]);
                    continue;
                }

                string command = _line.ToString().Trim();
                _line.Clear();
                lock (_receivedCommands)
                {
                    _receivedCommands.Add(command);
                }
                Write(Encoding.ASCII.GetBytes(Answer(command) + "\n"));
            }
        }

        protected override void Tick()
        {
            double now = _clock.Elapsed.TotalMilliseconds;
            if (now - _lastUpdate < UpdateMilliseconds)
            {
                return;
            }
            double step = Speed * (now - _lastUpdate) / 1000;
            _lastUpdate = now;
            if (_position == Target)
            {
                return;
            }

            bool arrived = Math.Abs(Target - _position) <= step;
            _position = arrived ? Target : _position + Math.Sign(Target - _position) * step;
            if (arrived || now - _lastShown >= ShowMilliseconds)
            {
                _lastShown = now;
                Tell("actuator: position " + Position);
            }
        }

        private string Answer(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string name = words.Length > 0 ? words[0] : "";
            switch (name)
            {
                case "HELLO":
                    return "SCN6";
                case "POS":
                    return "POS " + Position;
                case "STOP":
                    SetTarget(Position);
                    return "OK";
                case "SPEED":
                case "MOVE":
                    if (words.Length != 2 || !int.TryParse(words[1], out int value))
                    {
                        return $"ERR {name} takes one integer";
                    }
                    if (name == "SPEED")
                    {
                        if (value < 100 || value > 7500)
                        {
                            return "ERR speed out of 100..7500";
                        }
                        if (value != Speed)
                        {
                            Speed = value;
                            Tell("actuator: speed " + value);
                        }
                        return "OK";
                    }
                    if (value < -7000 || value > 0)
                    {
                        return "ERR position out of -7000..0";
                    }
                    SetTarget(value);
                    return "OK";
                default:
                    return "ERR unknown command: " + command;
            }
        }

        private void SetTarget(int target)
        {
            if (target != Target)
            {
                Target = target;
                Tell("actuator: target " + target);
            }
        }
    }
}
