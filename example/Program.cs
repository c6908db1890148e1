/*
 * Drives the scene's scripts without a display. It builds the scene, then starts a background
 * thread that queues lines from standard input. Each pass of the main loop runs every queued line,
 * advances the player loop by one fixed 1/60 s step, prints a status line once per elapsed second,
 * and sleeps out the rest of the frame. Execute turns one line into an input, pose, click,
 * reflective call, analysis print or quit. Call uses Fits and Convert to choose and fill a member
 * by reflection, and Status finds UI objects through Find and FindChild.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Platform.Internal.StaticVR;

namespace Example
{
    /// <summary>
    /// The start: builds the scene, runs the player loop at about 60 frames a second, prints a
    /// status line every second and takes the host's input from standard input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Fixed step handed to every frame, about 0.01667 s. The loop also uses it as the
        /// wall-clock budget of one frame.
        /// </summary>
        private const float FRAME = 1f / 60f;

        public static void Main()
        {
            Scene scene = Scene.Build();
            PlayerLoop.Initialize();

            // Lines cross from the reader thread to the main loop through a concurrent queue, so
            // Execute and the scene objects are only used on the main thread.
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            // The thread is a background thread, so its blocked ReadLine does not keep the process
            // alive once Main returns.
            Thread reader = new Thread(() =>
            {
                string line;
                // ReadLine returns null when standard input closes. A "quit" is then queued, so
                // ending the input also ends the run.
                while ((line = Console.ReadLine()) != null)
                    lines.Enqueue(line);
                lines.Enqueue("quit");
            }) { IsBackground = true };
            reader.Start();

            Stopwatch clock = Stopwatch.StartNew();
            // Time of the next status line, in seconds since the start. Adding exactly 1 keeps
            // lines on whole seconds even when a frame is late: a check at 1.03 s prints, and the
            // next is due at 2 s, not 2.03 s.
            double nextStatus = 1;
            while (!PlayerLoop.HasQuit)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                // All waiting lines are handled before the frame, so input that arrived during the
                // last sleep takes effect in this frame.
                while (lines.TryDequeue(out string line))
                {
                    try
                    {
                        Execute(scene, line.Trim());
                    }
                    catch (Exception exception)
                    {
                        // A failing line only prints its message, and the loop goes on. The inner
                        // exception is preferred because MethodInfo.Invoke wraps what the called
                        // method throws in a TargetInvocationException.
                        Console.WriteLine("[input] " + (exception.InnerException ?? exception).Message);
                    }
                }

                PlayerLoop.Frame(FRAME);

                if (clock.Elapsed.TotalSeconds >= nextStatus)
                {
                    Console.WriteLine(Status(scene));
                    nextStatus += 1;
                }
                // Milliseconds left in this frame. For a frame that started at 2.000 s and reaches
                // here at 2.005 s, (2.000 + 0.01667 - 2.005) * 1000 = 11.67, truncated to 11. A
                // frame longer than FRAME gives zero or less, so there is no sleep and no
                // catch-up.
                int wait = (int)((frameStart + FRAME - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
            Console.WriteLine(Status(scene));
        }

        /// <summary>
        /// One line of host input: key, axis, pose, click, call, analysis or quit.
        /// </summary>
        public static void Execute(Scene scene, string line)
        {
            // Repeated spaces give no empty words. Too few words for a command throw
            // IndexOutOfRangeException, which Main reports.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;

            switch (words[0])
            {
                case "key":
                    // The key name is matched without regard to case, as in "key Space down". Any
                    // third word other than "down" releases the key.
                    Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true), words[2] == "down");
                    break;
                case "axis":
                    Input.SetAxisRaw(words[1], Number(words[2]));
                    break;
                case "pose":
                    // Six invariant-culture numbers: local position first, then Euler angles in
                    // degrees, for example "pose 0 1.6 0 0 90 0".
                    scene.Tracked.localPosition = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    scene.Tracked.localEulerAngles = new Vector3(Number(words[4]), Number(words[5]), Number(words[6]));
                    break;
                case "click":
                    if (words[1] == "openclose")
                        scene.UI.OpenCloseButton.onClick.Invoke();
                    else if (words[1] == "emergency")
                        scene.EmergencyButton.onClick.Invoke();
                    else
                        throw new ArgumentException("Unknown button " + words[1]);
                    break;
                case "call":
                    // Invoke returns null for a void method, which is printed as "done".
                    object result = Call(words[1], words.Skip(2).ToArray());
                    Console.WriteLine("[call] " + words[1] + " -> " + (result ?? "done"));
                    break;
                case "analysis":
                    scene.Recorder.record.Compute();
                    AnalysisResult figures = scene.Recorder.record.GetResult();
                    // Invariant culture keeps a decimal point in the figures whatever the
                    // machine's locale is.
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "[analysis] {0} samples over {1:F1} s | CoG min {2} max {3} mean {4} | path {5:F3} m, {6:F3} m/s",
                        figures.count, figures.duration, figures.minCoG, figures.maxCoG, figures.meanCoG, figures.cogPathLength, figures.cogMeanSpeed));
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    throw new ArgumentException("Unknown command " + words[0]);
            }
        }

        /// <summary>
        /// Calls a static member by its full name, as another script of the game would: the
        /// longest prefix that names a type, then fields, properties and a last method or
        /// property set with the given arguments.
        /// </summary>
        public static object Call(string path, string[] arguments)
        {
            const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            string[] parts = path.Split('.');
            Type type = null;
            int next = parts.Length;
            // The longest dotted prefix is tried first, so "A.B.C.D" tries "A.B.C.D", then
            // "A.B.C", and so on. The decrement still runs after the match, so for a type found at
            // "A.B", next ends at 1 and members start at parts[2].
            for (; next > 0 && type == null; next--)
            {
                string name = string.Join(".", parts.Take(next));
                // Every loaded assembly is asked in turn, and the first one that knows the full
                // name wins.
                type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(found => found != null);
            }
            if (type == null)
                throw new ArgumentException("No type in " + path);

            // A null target reads static members. Later steps use the object reached so far, which
            // is why instance members are included in ANY.
            object target = null;
            for (int i = next + 1; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                // A method is used only for the last part. The first overload in GetMethods order
                // that Fits accepts is chosen.
                MethodInfo method = type.GetMethods(ANY).FirstOrDefault(m => m.Name == parts[i] && Fits(m.GetParameters(), arguments));
                if (last && method != null)
                    return method.Invoke(target, method.GetParameters().Select((parameter, index) => index < arguments.Length ? Convert(arguments[index], parameter.ParameterType) : parameter.DefaultValue).ToArray());

                PropertyInfo property = type.GetProperty(parts[i], ANY);
                FieldInfo field = type.GetField(parts[i], ANY);
                if (property == null && field == null)
                    throw new ArgumentException("No member " + parts[i] + " in " + type.FullName);
                // With one argument, a last property or field is written, and the value read back
                // just below is returned. With no argument, it is only read.
                if (last && arguments.Length == 1)
                {
                    property?.SetValue(target, Convert(arguments[0], property.PropertyType));
                    field?.SetValue(target, Convert(arguments[0], field.FieldType));
                }
                target = property != null ? property.GetValue(target) : field.GetValue(target);
                // Each step continues on the runtime type of the value it read. A null value
                // leaves type null, so a further part throws NullReferenceException, which Main
                // reports.
                type = target?.GetType();
            }
            return target;
        }

        private static bool Fits(ParameterInfo[] parameters, string[] arguments)
        {
            // Too many arguments, or a required parameter left without one, rejects the overload.
            // A method (int a, int b = 0) accepts one or two arguments.
            if (arguments.Length > parameters.Length || parameters.Skip(arguments.Length).Any(parameter => !parameter.IsOptional))
                return false;
            for (int i = 0; i < arguments.Length; i++)
            {
                // Each argument is converted as a trial. Any exception marks the overload as not
                // fitting.
                try
                {
                    Convert(arguments[i], parameters[i].ParameterType);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        private static object Convert(string text, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(LogicalModifiers))
            {
                // Three comma-separated numbers with no spaces, since the line was split on
                // spaces, as in "0.1,0,-0.2" for pitch, roll and heave.
                float[] values = text.Split(',').Select(Number).ToArray();
                return new LogicalModifiers(values[0], values[1], values[2]);
            }
            if (type == typeof(SurgeData))
            {
                float[] values = text.Split(',').Select(Number).ToArray();
                return new SurgeData(values[0], values[1]);
            }
            // Nullable parameters convert to their underlying type, so "3" for an int? gives 3.
            return System.Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string Status(Scene scene)
        {
            // The component is used as a bool through UnityEngine.Object's conversion, which is
            // false when it is null or destroyed.
            ForcePlateDevice_KFORCEPlates plates = ForcePlateDevice_KFORCEPlates.Current;
            LogicalModifiers sent = MotionVR_Manager.GetSentModifiers();
            SurgeData surge = MotionVRPlus.GetData();
            // A "/" in a name finds a nested object. Only its last segment is printed.
            string[] ui = { "MainPanel", "SubPanel", "StaticVRBlock", "MotionVRBlock", "MotionVRPlusBlock", "AnalysisBlock",
                "SubPanel_StaticVRBlock", "SubPanel_MotionVRBlock", "SubPanel_AnalysisBlock", "StartButton", "StartButtonBlocker/WaitingForPlatform" };
            return string.Format(CultureInfo.InvariantCulture,
                "[status] StaticVR {0} CoP {1} weight {2:F1} (L {3:F1} R {4:F1}) | MotionVR {5} sent {6:F2} {7:F2} {8:F2} | MotionVR+ {9} surge {10:F2} speed {11:F2} | UI on: {12} | panel x {13:F0}",
                StaticVR_Manager.GetState(), plates ? plates.GetCoP().ToString() : "-", plates ? plates.GetWeight() : 0,
                plates ? plates.GetWeight(WeightFlag.Left) : 0, plates ? plates.GetWeight(WeightFlag.Right) : 0,
                MotionVR_Manager.GetState(), sent.Pitch, sent.Roll, sent.Heave,
                MotionVRPlus_Manager.GetState(), surge.Surge, surge.Speed,
                string.Join(",", ui.Where(name => Find(scene, name)?.activeInHierarchy == true).Select(name => name.Split('/').Last())),
                scene.UI.MainPanel.GetComponent<RectTransform>().anchoredPosition.x);
        }

        private static GameObject Find(Scene scene, string path)
        {
            // The search starts at the canvas, and each path segment is searched below the
            // previous match. A missing segment makes the rest, and the result, null.
            Transform current = scene.UI.transform;
            foreach (string name in path.Split('/'))
                current = FindChild(current, name);
            return current?.gameObject;
        }

        /// <summary>
        /// Depth-first search that covers a child's whole subtree before the next sibling, so the
        /// first match in that order wins. The parent itself is never tested.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            if (parent == null)
                return null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.gameObject.name == name)
                    return child;
                Transform deeper = FindChild(child, name);
                if (deeper != null)
                    return deeper;
            }
            return null;
        }
    }
}
