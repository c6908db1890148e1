/*
 * Defines the states that run the two-plate device. The search state lists candidate serial ports
 * and starts a KFORCEResearch on each port without one, and its callbacks install the found plates
 * on the device. It moves to Running once both plates hold open ports. Running reads a new CoP
 * each step and falls back to ConnectionLost, a search state with a longer timeout, when data
 * stops or anything throws. Search and Running go to Closure on shutdown; Closure stops data flow,
 * waits briefly, then quits and closes the plates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using Solvira.PatientManager.Settings;
using Solvira.Utility;
using Debug = UnityEngine.Debug;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public abstract class StaticVRState : StateMachine.State
    {
        public virtual State GetState()
        {
            return (State)this.GetStateID();
        }
    }


    #region // Research platforms ---------------------------------------------------------------
    public class StaticVRState_Research : StaticVRState
    {
        protected Stopwatch timer;
        /// <summary>
        /// Seconds an optional device may search; Enter resets it to 15, and ConnectionLost raises
        /// it to 60 afterwards.
        /// </summary>
        protected float duration = 15;

        /// <summary>
        /// Matched by suffix, so a plain name and a prefixed name ending in one of these entries
        /// are both dropped.
        /// </summary>
        private readonly string[] blackList = new string[] { "COM8", "COM9" };

        /// <summary>
        /// Closes any search left from a previous state before restarting the timer. The port count
        /// here only decides a warning, since Process rescans on every step.
        /// </summary>
        public override void Enter()
        {
            GameConsole.Log("[StaticVR] Enter State_Research", "", StaticVR_Manager.Verbose);
            KFORCEResearch.CloseAll();
            duration = 15;
            timer = new Stopwatch();
            timer.Start();
            base.Enter();

            string[] portNames = GetPossiblePortNames(blackList);

            if (portNames.Length < 2)
            {
                GameConsole.LogWarning("[StaticVR] Can't find enought device connected to the computer (" + portNames.Length + "/2)", "Waiting for connection...", StaticVR_Manager.Verbose);
            }
        }

        /// <summary>
        /// Checks run in order. Shutdown goes to closure. With Optionnal usage the timeout stops
        /// the machine with a research error, while other usages keep searching without a limit.
        /// Open ports on both plates move to Running. Fewer than two candidate ports means waiting.
        /// </summary>
        public override StateMachine.State Process()
        {
            if (StaticVR_Manager.IsShutdownInProgress())
            {
                return new StaticVRState_Closure();
            }
            else if (StaticVR_Manager.Instance.usage == Usage.Optionnal && timer.Elapsed.TotalSeconds > duration)
            {
                GameConsole.LogWarning("[StaticVR] Timeout", "Can't find the platforms.", StaticVR_Manager.Verbose);
                return new StateMachine.Stop(PlatformErrorCode.Research);
            }

            ForcePlateDevice_KFORCEPlates device = ForcePlateDevice_KFORCEPlates.Current;

            // The null-conditional chain treats a missing device, plate or port as not found.
            if (device?.GetLeftPlatform()?.GetSerialPort()?.IsOpen == true && device?.GetRightPlatform()?.GetSerialPort()?.IsOpen == true)
            {
                return new StaticVRState_Running();
            }

            string[] portNames = GetPossiblePortNames(blackList);

            if (portNames.Length < 2)
            {
                return base.Process();
            }
            // Ports that already have a search running are skipped rather than restarted; the log
            // lists both groups.
            string[] freshPorts = portNames.ToList().FindAll(x =>
            {
                return !KFORCEResearch.OpenedOnPort(x);
            }).ToArray();
            GameConsole.Log("[StaticVR] Searching for platforms on COM ports", "Start thread on ports : " + String.Join(", ", freshPorts) + "\nSkip searching on already opened ports : " + String.Join(", ", portNames.ToList().FindAll(x =>
            {
                return KFORCEResearch.OpenedOnPort(x);
            })), true);

            foreach (string portName in freshPorts)
            {
                if (!KFORCEResearch.OpenedOnPort(portName))
                {
                    KFORCEResearch research = new KFORCEResearch(portName, OnInvalidFormatErrorHandler, LeftPlatformFoundCallback, RightPlatformFoundCallback);
                    research.Start();
                }
            }

            return base.Process();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited, then removes
        /// duplicates. Example: COM3, COM8, COM3 becomes COM3.
        /// </summary>
        private string[] GetPossiblePortNames(string[] blackList)
        {
            List<string> portNames = SerialPort.GetPortNames().ToList();
            for (int i = portNames.Count - 1; i >= 0; i--)
            {

                if (blackList.ToList().Find(blackListedPortName => portNames[i].EndsWith(blackListedPortName)) != null)
                {
                    portNames.RemoveAt(i);
                }
            }
            return portNames.Distinct().ToArray();
        }

        /// <summary>
        /// Stops every outstanding port search when this state is left.
        /// </summary>
        public override void Exit()
        {
            GameConsole.Log("[StaticVR] Exit State_Research", "", StaticVR_Manager.Verbose);
            KFORCEResearch.CloseAll();
            base.Exit();
        }

        public override int GetStateID()
        {
            return (int)State.Disconnected;
        }

        #endregion

        #region Event functions
        /// <summary>
        /// A port whose data has an invalid format is closed, ending that search.
        /// </summary>
        private void OnInvalidFormatErrorHandler(KFORCEResearch research, Exception e)
        {
            research.Close();
        }

        /// <summary>
        /// Installs the found port as the left plate, which closes any older one. Process sees both
        /// ports open once the right side is also found.
        /// </summary>
        private void LeftPlatformFoundCallback(KFORCEResearch research)
        {
            GameConsole.Log("[StaticVR] Left platform detected", "Found on port " + research.GetPortName(), true);
            ForcePlateDevice_KFORCEPlates.Current.InitializeLeftPlatform(research.GetSerialPort());
        }

        private void RightPlatformFoundCallback(KFORCEResearch research)
        {
            GameConsole.Log("[StaticVR] Right platform detected", "Found on port " + research.GetPortName(), true);
            ForcePlateDevice_KFORCEPlates.Current.InitializeRightPlatform(research.GetSerialPort());
        }
        #endregion
    }

    // State_Running -----------------------------------------------------------------
    public class StaticVRState_Running : StaticVRState
    {
        private bool detectedError = false;

        /// <summary>
        /// Reports the detection to device settings and clears the error flag.
        /// </summary>
        public override void Enter()
        {
            GameConsole.Log("[StaticVR] Enter State_Running", "", StaticVR_Manager.Verbose);
            DeviceSettings.StaticVRDetected();

            detectedError = false;
            base.Enter();
        }

        /// <summary>
        /// Each step leaves for closure, leaves for ConnectionLost when data flow stops or anything
        /// throws, or reads a new CoP. ConnectionLost searches again and returns here at once if
        /// both plates still hold open ports.
        /// </summary>
        public override StateMachine.State Process()
        {
            try
            {
                if (StaticVR_Manager.IsShutdownInProgress())
                {
                    return new StaticVRState_Closure();
                }
                else if (detectedError)
                {
                    GameConsole.LogError("[StaticVR] Connection Lost", "Error detected on enter state");
                    return new StaticVRState_ConnectionLost();
                }
                else if (!ForcePlateDevice_KFORCEPlates.Current.IsDataFlow())
                {
                    GameConsole.LogError("[StaticVR] Connection Lost", "Data flow was stopped");
                    return new StaticVRState_ConnectionLost();
                }
                else
                {
                    ForcePlateDevice_KFORCEPlates.Current.GetCoPFromKFORCEPlates();
                }
            }
            catch (Exception e)
            {
                GameConsole.LogException("Exception catched during communication process", e);
                return new StaticVRState_ConnectionLost();
            }
            return base.Process();
        }

        public override void Exit()
        {
            GameConsole.Log("[StaticVR] Exit State_Running", "", StaticVR_Manager.Verbose);
            base.Exit();
        }

        public override int GetStateID()
        {
            return (int)State.Running;
        }
    }

    // State_ConnectionLost ------------------------------------------------------------------
    public class StaticVRState_ConnectionLost : StaticVRState_Research
    {
        /// <summary>
        /// Same as the search state apart from its ID. The duration is set after base.Enter because
        /// that call resets it to 15.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
            duration = 60;
        }

        public override int GetStateID()
        {
            return (int)State.ConnectionLost;
        }
    }

    // State_Closure ---------------------------------------------------------------
    public class StaticVRState_Closure : StaticVRState
    {
        Stopwatch timer;
        float duration = 0.1f;

        /// <summary>
        /// Asks each present plate to stop its data flow. The plates are closed only in Exit, after
        /// Process has waited past the 0.1 s duration and returned Quit.
        /// </summary>
        public override void Enter()
        {
            GameConsole.Log("[StaticVR] Enter State_Closure", "", StaticVR_Manager.Verbose);
            {
                KFORCEPlate left = ForcePlateDevice_KFORCEPlates.Current?.GetLeftPlatform();
                if (left != null)
                {
                    left.StopDataFlow();
                }
            }
            {
                KFORCEPlate right = ForcePlateDevice_KFORCEPlates.Current?.GetRightPlatform();
                if (right != null)
                {
                    right.StopDataFlow();
                }
            }
            timer = new Stopwatch();
            timer.Start();
            base.Enter();
        }

        public override StateMachine.State Process()
        {
            if (timer.Elapsed.TotalSeconds > duration)
            {
                return new StateMachine.Quit();
            }
            return base.Process();
        }

        /// <summary>
        /// Closing here covers both plates whichever way the state is left.
        /// </summary>
        public override void Exit()
        {
            GameConsole.Log("[StaticVR] Exit State_Closure", "", StaticVR_Manager.Verbose);
            ForcePlateDevice_KFORCEPlates.Current?.CloseLeftPlatform();
            ForcePlateDevice_KFORCEPlates.Current?.CloseRightPlatform();
            base.Exit();
        }

        public override int GetStateID()
        {
            return (int)State.Closing;
        }
    }
}
