// Stands in for a device's end of a serial cable: the base of the device stand-ins, one thread each.
namespace Stubs.Devices
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    public abstract class SerialDevice : IDisposable
    {
        private readonly SerialPort _port;
        private Thread _thread;
        private volatile bool _running;

        protected SerialDevice(string path, int baudRate, StopBits stopBits, int pollMilliseconds)
        {
            _port = new SerialPort(path, baudRate, Parity.None, 8, stopBits)
            {
                ReadTimeout = pollMilliseconds,
                WriteTimeout = 500
            };
        }

        /// <summary>
        /// Called with a line to print whenever something worth seeing changes.
        /// </summary>
        public Action<string> Show { get; set; }

        public void Start()
        {
            _port.Open();
            _running = true;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _running = false;
            _thread?.Join();
            _port.Close();
        }

        protected abstract void Received(byte[] data, int count);

        /// <summary>
        /// Runs after every read, at least once per poll period.
        /// </summary>
        protected virtual void Tick()
        {
        }

        protected void Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        protected void Tell(string line)
        {
            Show?.Invoke(line);
        }

        private void Run()
        {
            byte[] buffer = new byte[256];
            while (_running)
            {
                int count;
                try
                {
                    count = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    count = 0;
                }

                try
                {
                    Received(buffer, count);
                    Tick();
                }
                catch (TimeoutException)
                {
                    // Nobody reads the program's end: what was written is dropped.
                }
            }
        }
    }
}
