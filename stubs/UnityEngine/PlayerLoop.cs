// Stands in for the game engine's player loop and its static services (Time, Input, Application,
// Debug), driven by the host's start.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// What the engine does between frames, called by the host: Initialize once, then Frame until
    /// HasQuit.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly MainThreadContext _context = new MainThreadContext();
        private static bool _quitMessageSent;

        /// <summary>
        /// Set by Frame once Application.Quit was called and every wantsToQuit handler agreed.
        /// </summary>
        public static bool HasQuit { get; private set; }

        /// <summary>
        /// Runs every static method marked [RuntimeInitializeOnLoadMethod] in the assemblies that
        /// use this one. Their awaits resume during later frames.
        /// </summary>
        public static void Initialize()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                foreach (Assembly assembly in ScriptAssemblies())
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                            {
                                Invoke(method, null);
                            }
                        }
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// One frame: OnApplicationQuit (first frame after Quit), Start, Update, coroutines,
        /// awaited continuations, then the wantsToQuit handlers while quitting.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                Time.deltaTime = deltaTime;
                // Coroutines started during this frame first resume on the next one.
                Coroutine[] coroutines = _coroutines.ToArray();
                bool quitting = Application._quitRequested;
                if (quitting && !_quitMessageSent)
                {
                    _quitMessageSent = true;
                    foreach (MonoBehaviour behaviour in LiveBehaviours().Where(behaviour => behaviour._awoken))
                    {
                        Send(behaviour, "OnApplicationQuit");
                    }
                }

                MonoBehaviour[] behaviours = LiveBehaviours();
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (!behaviour._started && Runs(behaviour))
                    {
                        behaviour._started = true;
                        Send(behaviour, "Start");
                    }
                }
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour._started && Runs(behaviour))
                    {
                        Send(behaviour, "Update");
                    }
                }

                foreach (Coroutine coroutine in coroutines)
                {
                    if (!coroutine.Resume())
                    {
                        _coroutines.Remove(coroutine);
                    }
                }
                _context.Run();

                if (quitting && !HasQuit && Application.AllowQuit())
                {
                    HasQuit = true;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// For tests: destroys every live GameObject (OnDestroy runs) and clears coroutines,
        /// pending continuations, input, the quit state and the wantsToQuit handlers.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in _objects.ToArray())
            {
                Object.Destroy(gameObject);
            }
            _coroutines.Clear();
            _context.Clear();
            Input.Clear();
            Application.Clear();
            _quitMessageSent = false;
            HasQuit = false;
        }

        internal static void Register(GameObject gameObject)
        {
            _objects.Add(gameObject);
        }

        internal static void Unregister(GameObject gameObject)
        {
            _objects.Remove(gameObject);
        }

        /// <summary>
        /// Runs the routine up to its first yield, then on each frame.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            if (coroutine.Resume())
            {
                _coroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>
        /// Calls the message method (any visibility) declared by the most derived type that has
        /// one, logging what it throws.
        /// </summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    Invoke(method, behaviour);
                    return;
                }
            }
        }

        private static void Invoke(MethodInfo method, object target)
        {
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return behaviour && behaviour.gameObject.activeInHierarchy;
        }

        private static MonoBehaviour[] LiveBehaviours()
        {
            return _objects.SelectMany(gameObject => gameObject._components).OfType<MonoBehaviour>().ToArray();
        }

        /// <summary>
        /// The loaded assemblies that reference this one, after loading what they reference.
        /// </summary>
        private static Assembly[] ScriptAssemblies()
        {
            string engine = typeof(PlayerLoop).Assembly.GetName().Name;
            Func<Assembly, bool> usesEngine = assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == engine);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(usesEngine).ToArray())
            {
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    try
                    {
                        Assembly.Load(reference);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies().Where(usesEngine).ToArray();
        }

        /// <summary>
        /// The main thread's context: awaits started in engine calls resume during Frame, and an
        /// exception leaving an async void method is logged.
        /// </summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> _queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal void Run()
            {
                for (int count = _queue.Count; count > 0 && _queue.TryDequeue(out KeyValuePair<SendOrPostCallback, object> work); count--)
                {
                    try
                    {
                        work.Key(work.Value);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            internal void Clear()
            {
                while (_queue.TryDequeue(out _))
                {
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// Read by the scripts; the host feeds it with SetAxisRaw and SetKey (from any thread).
    /// </summary>
    public static class Input
    {
        private static readonly ConcurrentDictionary<string, float> _axes = new ConcurrentDictionary<string, float>();
        private static readonly ConcurrentDictionary<KeyCode, bool> _keys = new ConcurrentDictionary<KeyCode, bool>();

        public static float GetAxisRaw(string axisName)
        {
            return _axes.TryGetValue(axisName, out float value) ? value : 0f;
        }

        public static bool GetKey(KeyCode key)
        {
            return _keys.TryGetValue(key, out bool down) && down;
        }

        public static void SetAxisRaw(string axisName, float value)
        {
            _axes[axisName] = value;
        }

        public static void SetKey(KeyCode key, bool down)
        {
            _keys[key] = down;
        }

        internal static void Clear()
        {
            _axes.Clear();
            _keys.Clear();
        }
    }

    public enum KeyCode
    {
        KeypadMinus = 269,
        KeypadPlus = 270,
        JoystickButton4 = 334,
        JoystickButton5 = 335,
    }

    public static class Application
    {
        internal static volatile bool _quitRequested;

        /// <summary>
        /// The Assets folder; dataPath + "/../" is the folder the program runs from.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");

        /// <summary>
        /// Asked on every frame after Quit until all handlers return true.
        /// </summary>
        public static event Func<bool> wantsToQuit;

        public static void Quit()
        {
            _quitRequested = true;
        }

        internal static bool AllowQuit()
        {
            bool allowed = true;
            foreach (Func<bool> handler in wantsToQuit?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    allowed &= handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    allowed = false;
                }
            }
            return allowed;
        }

        internal static void Clear()
        {
            _quitRequested = false;
            wantsToQuit = null;
        }
    }

    /// <summary>
    /// One line per call on Console.Out, with the level first; safe from any thread.
    /// </summary>
    public static class Debug
    {
        private static readonly object _lock = new object();

        public static void Log(object message)
        {
            Write("[Log] ", message);
        }

        public static void LogWarning(object message)
        {
            Write("[Warning] ", message);
        }

        public static void LogError(object message)
        {
            Write("[Error] ", message);
        }

        public static void LogException(Exception exception)
        {
            Write("[Exception] ", exception);
        }

        private static void Write(string level, object message)
        {
            lock (_lock)
            {
                Console.Out.WriteLine(level + (message ?? "Null"));
            }
        }
    }

    public static class Random
    {
    }
}
