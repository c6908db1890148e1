// Stands in for the hardware as a whole: runs the four device stand-ins on the link's device ends.
namespace Stubs.Devices
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            string linkDir = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LINKDIR") ?? "/tmp/solvira-link";
            KforcePlate left = new KforcePlate(Path.Combine(linkDir, "KFORCE-L"), "KFORCEPlateL");
            KforcePlate right = new KforcePlate(Path.Combine(linkDir, "KFORCE-R"), "KFORCEPlateR");
            MotionPlatform platform = new MotionPlatform(Path.Combine(linkDir, "COM8"));
            SurgeActuator actuator = new SurgeActuator(Path.Combine(linkDir, "COM9"));
            SerialDevice[] devices = { left, right, platform, actuator };
            foreach (SerialDevice device in devices)
            {
                device.Show = Console.WriteLine;
                device.Start();
            }
            Console.WriteLine($"Devices on {linkDir}. Type: left RL RR FR FL | right RL RR FR FL (kg) | status | quit");

            string line;
            while ((line = Console.ReadLine()?.Trim()) != "quit")
            {
                if (line == null)
                {
                    // No more input (run in the background): keep the devices up.
                    Thread.Sleep(Timeout.Infinite);
                }

                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                float[] loads = new float[4];
                if (words.Length == 5 && (words[0] == "left" || words[0] == "right")
                    && words.Skip(1).Select((word, i) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out loads[i])).All(ok => ok))
                {
                    (words[0] == "left" ? left : right).SetLoads(loads[0], loads[1], loads[2], loads[3]);
                }
                else if (line == "status")
                {
                    Console.WriteLine($"left: streaming {left.Streaming}, loads {string.Join(" ", left.Loads)}");
                    Console.WriteLine($"right: streaming {right.Streaming}, loads {string.Join(" ", right.Loads)}");
                    Console.WriteLine($"platform: speed {platform.Speed:0.0000}, targets {string.Join(" ", platform.Targets)}, frames {platform.FrameCount}, bad {platform.BadFrames}");
                    Console.WriteLine($"actuator: position {actuator.Position}, target {actuator.Target}, speed {actuator.Speed}");
                }
                else if (line.Length > 0)
                {
                    Console.WriteLine("?");
                }
            }

            foreach (SerialDevice device in devices)
            {
                device.Dispose();
            }
        }
    }
}
