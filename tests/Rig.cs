using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Stubs.Devices;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the program as the start does: a working folder of its own (settings, tare folder,
    /// the \\.\COM links), the scene built by the start's code, frames at 60 per second. The
    /// virtual serial link with the device stand-ins, and the patient-manager stand-in, are brought
    /// up on first use; run.sh ends the link, and the patient manager ends with the test host's
    /// input. The tests run in the test host's own domain (xunit.runner.json): under Mono, the
    /// unload of a domain of their own now and then never ended.
    /// </summary>
    public static class Rig
    {
        public const float FRAME = 1f / 60f;
        public static readonly string Root = FindRoot();
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "solvira-tests-" + Process.GetCurrentProcess().Id);

        private static readonly object _lock = new object();
        private static bool _linkUp;
        private static Process _patientManager;
        private static bool _connected;
        private static readonly List<string> _patientManagerLines = new List<string>();

        public static KforcePlate LeftPlate { get; private set; }
        public static KforcePlate RightPlate { get; private set; }
        public static MotionPlatform Platform { get; private set; }
        public static SurgeActuator Actuator { get; private set; }

        static Rig()
        {
            Directory.CreateDirectory(Path.Combine(WorkDir, "C:/Solvira/Settings"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(WorkDir, "data"));
            Directory.SetCurrentDirectory(WorkDir);
            Application.dataPath = Path.Combine(Path.GetDirectoryName(typeof(Rig).Assembly.Location), "Assets");
        }

        /// <summary>
        /// The socat pairs, the \\.\COM links in the working folder, and the four device stand-ins.
        /// </summary>
        public static void SerialLink()
        {
            lock (_lock)
            {
                if (_linkUp)
                    return;
                Bash("up '" + WorkDir + "'");
                LeftPlate = Device(new KforcePlate(LinkDir + "/KFORCE-L", "KFORCEPlateL"));
                RightPlate = Device(new KforcePlate(LinkDir + "/KFORCE-R", "KFORCEPlateR"));
                Platform = Device(new MotionPlatform(LinkDir + "/COM8"));
                Actuator = Device(new SurgeActuator(LinkDir + "/COM9"));
                _linkUp = true;
            }
        }

        /// <summary>
        /// One more pair, /dev/ttyUSB-NAME, whose device end the caller opens.
        /// </summary>
        public static string Pair(string name)
        {
            SerialLink();
            Bash("pair " + name);
            return LinkDir + "/" + name;
        }

        /// <summary>
        /// The patient-manager stand-in on localhost:3004; every line it prints is kept.
        /// </summary>
        public static Process PatientManager()
        {
            lock (_lock)
            {
                if (_patientManager != null)
                    return _patientManager;
                _patientManager = Process.Start(new ProcessStartInfo("node", "server.js")
                {
                    WorkingDirectory = Path.Combine(Root, "stubs/patient-manager"),
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                _patientManager.OutputDataReceived += (sender, e) => { lock (_patientManagerLines) if (e.Data != null) _patientManagerLines.Add(e.Data); };
                _patientManager.BeginOutputReadLine();
                Assert.True(WaitFor(() => PatientManagerSaid(line => line.StartsWith("listening")), 10), "the patient manager did not start");
                return _patientManager;
            }
        }

        /// <summary>
        /// Once per process: the patient-manager stand-in, then the engine's start-up methods, so
        /// that Communication connects to it.
        /// </summary>
        public static void Connect()
        {
            lock (_lock)
            {
                if (_connected)
                    return;
                PatientManager();
                PlayerLoop.Initialize();
                _connected = true;
            }
        }

        public static bool PatientManagerSaid(Func<string, bool> match)
        {
            lock (_patientManagerLines)
                return _patientManagerLines.Any(match);
        }

        /// <summary>
        /// A fresh scene, built by the start's code, with the chosen devices activated on start.
        /// </summary>
        public static Scene StartScene(bool staticVR, bool motionVR, bool motionVRPlus)
        {
            PlayerLoop.Reset();
            Scene scene = Scene.Build();
            scene.Activation.activateStaticVROnStart = staticVR;
            scene.Activation.activateMotionVROnStart = motionVR;
            scene.Activation.activateMotionVRPlusOnStart = motionVRPlus;
            return scene;
        }

        /// <summary>
        /// Runs frames until the condition holds or the time is up.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                PlayerLoop.Frame(FRAME);
                Thread.Sleep(16);
            }
            return true;
        }

        public static void RunFor(double seconds)
        {
            RunUntil(() => false, seconds);
        }

        /// <summary>
        /// Quits as the engine does and runs frames until every device allows it.
        /// </summary>
        public static bool Quit(double seconds = 30)
        {
            Application.Quit();
            bool quit = RunUntil(() => PlayerLoop.HasQuit, seconds);
            PlayerLoop.Reset();
            return quit;
        }

        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private static string LinkDir => Environment.GetEnvironmentVariable("LINKDIR") ?? "/tmp/solvira-link";

        private static T Device<T>(T device) where T : SerialDevice
        {
            device.Start();
            return device;
        }

        private static void Bash(string arguments)
        {
            Process link = Process.Start(new ProcessStartInfo("bash", "'" + Root + "/stubs/serial/link.sh' " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            link.StandardOutput.ReadToEnd();
            link.WaitForExit();
            Assert.Equal(0, link.ExitCode);
        }

        private static string FindRoot()
        {
            string folder = Path.GetDirectoryName(typeof(Rig).Assembly.Location);
            while (!File.Exists(Path.Combine(folder, "stubs/serial/link.sh")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
