/*
 * Adds itself on a new child GameObject of the given parent and runs one delegate on a thread
 * named after that object; destroying the component stops the thread.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Solvira.Utility
{
    /// <summary>
    /// Holds one background thread on its own child object; the thread does not outlive the
    /// application.
    /// </summary>
    public class ThreadController : MonoBehaviour
    {
        private Thread _thread;

        public static ThreadController Instantiate(Transform parent, string name)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent);
            return holder.AddComponent<ThreadController>();
        }

        public void StartThread(Action method)
        {
            // A background thread does not keep the process alive when the application exits.
            _thread = new Thread(() => method()) { IsBackground = true, Name = gameObject.name };
            _thread.Start();
        }

        public bool IsRunning()
        {
            return _thread != null && _thread.IsAlive;
        }

        public void StopThread()
        {
            // A thread that calls StopThread on itself is not aborted, but the reference is
            // dropped either way, so IsRunning then reads false.
            if (IsRunning() && _thread != Thread.CurrentThread)
                _thread.Abort();
            _thread = null;
        }

        private void OnDestroy()
        {
            StopThread();
        }
    }
}
