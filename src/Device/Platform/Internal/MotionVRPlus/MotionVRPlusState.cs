/*
 * Drives the MotionVR+ surge actuator link as a set of states for the StateMachine that
 * DynamicSurgeDevice_MotionVRPlus.Thread processes about every 100 ms. Research opens the SCN6
 * link on COM9 and hands over to Initialization. Initialization sends initial speed, initial surge
 * and target speed, one step per completed send, then moves to Running, which resends settings
 * whenever the wanted data changes. A link failure leads to ConnectionLost, which closes and
 * reopens; a shutdown leads to Closure and an emergency stop to EmergencyStop. Every state reaches
 * the device through MotionVRPlus_Manager.CurrentSurgeDevice, and sends finish on other threads
 * and report back through ContinueWith.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading.Tasks;

using UnityEngine;

using Solvira;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    public abstract class MotionVRPlusState : StateMachine.State
    {
        protected MotionVRPlusState()
        {
        }
        /// <summary>
        /// Maps the numeric state ID onto the State enum, the same cast
        /// DynamicSurgeDevice_MotionVRPlus.GetState uses while the machine runs.
        /// </summary>
        public virtual State GetState()
        {
            return (State)GetStateID();
        }
    }

    // Waiting for the device to be connected to the serial port COM9
    public class MotionVRPlusState_Research : MotionVRPlusState
    {
        protected Stopwatch timer;
        /// <summary>
        /// Timeout in seconds, measured from Enter and applied only when usage is optional.
        /// </summary>
        protected float duration = 15f;
        /// <summary>
        /// Pending open of the link. Null means no attempt is in flight, either because none was
        /// started or because OpenSCN6 found no COM9 port and returned null.
        /// </summary>
        protected Task<string> _result;

        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_Research", "", MotionVRPlus_Manager.Verbose);
            timer = new Stopwatch();
            timer.Start();
            _result = null;

            List<string> ports = new List<string>(SerialPort.GetPortNames());
            // This is only a warning: Process keeps retrying the open every tick until the port
            // appears or the timeout ends the search.
            if (ports.Find(x => x.Contains("COM" + 9)) == null)
                GameConsole.LogWarning("[MotionVR+] Can't find any device connected to the serial port COM" + 9, "Waiting for connection...", MotionVRPlus_Manager.Verbose);
        }

        public override StateMachine.State Process()
        {
            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();            

            // With any other usage the search never times out and waits for the device
            // indefinitely.
            if (MotionVRPlus_Manager.Instance.usage == Usage.Optionnal)
            {
                if (timer.Elapsed.TotalSeconds > duration)
                {
                    GameConsole.LogWarning("[MotionVR+] Timeout", "Can't open the serial port COM9.", MotionVRPlus_Manager.Verbose);
                    return new StateMachine.Stop(StateControl.FAILURE);
                }
            }

            // An open attempt finished without a ready link, so its returned string is logged as
            // an error. Because the task is complete, the open below starts a fresh attempt in the
            // same call.
            if (_result != null && _result.IsCompleted && !MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
            {
                // Managed error during opening
                _result.ContinueWith(async res => {
                    UnityEngine.Debug.LogError(await res);
                }
                );
            }
            // Ready is checked before reopening, so a link that became ready is not replaced by a
            // new OpenSCN6, which would close it first.
            if (MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
            {
                // if the actuator is ready we send the first position 0 to calibrate the potentiometer
                if (_result == null || _result.IsCompleted)
                    return new MotionVRPlusState_Initialization();
            }
            // Open the connections
            if (_result == null || _result.IsCompleted)
                _result = MotionVRPlus_Manager.CurrentSurgeDevice.OpenSCN6(9);

            return base.Process();
        }

        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_Research", "", MotionVRPlus_Manager.Verbose);
        }

        public override int GetStateID()
        {
            return (int)State.Disconnected;
        }
    }

    // Initialization of the MotionVRPlus with default position and speed
    public class MotionVRPlusState_Initialization : MotionVRPlusState
    {
        /// <summary>
        /// Step index of the startup sequence: 0 initial speed, 1 initial surge, 2 target speed, 3
        /// hand-over to Running.
        /// </summary>
        private int _increment;
        /// <summary>
        /// Send in flight for the current step; a new step starts only after Result clears it.
        /// </summary>
        private Task<bool> _result;

        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_Initialization", "", MotionVRPlus_Manager.Verbose);
            Solvira.PatientManager.Settings.DeviceSettings.MotionVRPlusDetected();
            _increment = 0;
            _result = null;
        }

        public override StateMachine.State Process()
        {
            if (MotionVRPlus_Manager.IsEmergencyStop())
                return new MotionVRPlusState_EmergencyStop();

            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();

            DynamicSurgeDevice_MotionVRPlus current = MotionVRPlus_Manager.CurrentSurgeDevice;
            // Checked every tick, so a failure at any step abandons the sequence for
            // ConnectionLost, which later goes straight to Running.
            if (current.GetSCN6().FailureHappened)
            {
                return new MotionVRPlusState_ConnectionLost();
            }
            if (_result == null)
            { // Send histeric messages
                switch (_increment)
                {
                    case 0: // Set 0
                        _result = current.SendSpeedToActuator(MotionVRPlus_Manager.GetInitialData().Speed); break;
                    case 1: // Set 0
                        _result = current.SendSurgeToActuator(MotionVRPlus_Manager.GetInitialData().Surge); break;
                    case 2: // Set TargetSpeed
                        _result = current.SendSpeedToActuator(MotionVRPlus_Manager.GetDataToSend().Speed); break;
                    case 3: // OK, switch state
                        return new MotionVRPlusState_Running();
                }
                // SendSpeedToActuator returns null when the speed equals the last one sent, so
                // that step counts as done at once. For example, if the initial speed was already
                // sent, Result(null) moves _increment from 0 to 1 in this call, and the surge is
                // sent on the next tick.
                if (_result != null)
                {
                    _result.ContinueWith(Result);
                }
                else
                {
                    Result(null);
                }
            }
            return base.Process();
        }

        /// <summary>
        /// Runs as a continuation. On success it advances the step and clears _result, so the next
        /// tick sends the next message. On failure it logs the step and leaves _result set, so
        /// Process starts no further send in this state.
        /// </summary>
        private async void Result(Task<bool> res)
        {
            bool r = (res == null) || await res;
            if (r)
            {
                _increment++;
                _result = null;
            }
            else
            {
                switch (_increment)
                {
                    case 0: GameConsole.LogError("[MotionVR+] Communication error", "Can't set initial speed", true); break;
                    case 1: GameConsole.LogError("[MotionVR+] Communication error", "Can't set initial position", true); break;
                    case 2: GameConsole.LogError("[MotionVR+] Communication error", "Can't set final speed", true); break;
                    default: break;
                }
            }
        }

        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_Initialization", "", MotionVRPlus_Manager.Verbose);
        }

        public override int GetStateID()
        {
            return (int)State.Initialization;
        }
    }

    // Nominal state
    public class MotionVRPlusState_Running : MotionVRPlusState
    {
        /// <summary>
        /// Send in flight; while it is set, changed data waits until it completes.
        /// </summary>
        private Task<bool> _result;
        /// <summary>
        /// Starts null, so the first tick always sends. It holds null again after a successful
        /// stop, which keeps the canceled state from being resent every tick.
        /// </summary>
        private SurgeData _lastSentSurge;

        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_Running", "", MotionVRPlus_Manager.Verbose);
            _result = null;
        }

        public override StateMachine.State Process()
        {
            if (MotionVRPlus_Manager.IsEmergencyStop())
                return new MotionVRPlusState_EmergencyStop();

            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();

            if (MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6().FailureHappened)
                return new MotionVRPlusState_ConnectionLost();

            if (_result == null)
            {
                // A canceled movement is represented by null, which makes both cancel and resume
                // differ from the last sent value; SendCurrentSettings then sends a stop instead
                // of speed and surge.
                SurgeData surgeDataToSend = MotionVRPlus_Manager.MovementCanceled ? null : new SurgeData(MotionVRPlus_Manager.GetDataToSend());
                // SurgeData compares by value, so settings are resent only when the wanted surge or
                // speed changed, or when the movement was canceled or resumed.
                if (surgeDataToSend != _lastSentSurge)
                {
                    _result = MotionVRPlus_Manager.CurrentSurgeDevice.SendCurrentSettings();
                    // The continuation updates both fields only on success, so a failed send keeps
                    // _result set and no later send starts from this state.
                    _result.ContinueWith(async res =>
                    {
                        if (await res)
                        {
                            _result = null;
                            _lastSentSurge = surgeDataToSend;
                        }
                        else
                            GameConsole.LogError("[MotionVR+] Communication Error", "Can't send position", true);
                    });
                }
            }
            return base.Process();
        }

        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_Running", "", MotionVRPlus_Manager.Verbose);
        }

        public override int GetStateID()
        {
            return (int)State.Running;
        }
    }

    // Connection lost, we try to restart the communication in order to reinitialize it
    public class MotionVRPlusState_ConnectionLost : MotionVRPlusState_Research
    {
        /// <summary>
        /// Set by the continuation once the emergency close has finished; until then Process holds
        /// this state.
        /// </summary>
        private bool closed;

        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_ConnectionLost", "", MotionVRPlus_Manager.Verbose);
            timer = new Stopwatch();
            timer.Start();
            closed = false;
            // CloseSCN6 only closes a link that is ready, so after a failure it completes without
            // closing, and the old link object stays until OpenSCN6 replaces it.
            MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6(true).ContinueWith(async res =>
            {
                await res;
                closed = true;
            });
        }
        public override StateMachine.State Process()
        {
            if (!closed)
                return this;

            // A link that is ready again resumes Running directly and skips the startup sequence.
            // Otherwise Research's logic reopens COM9 and applies its timeout, counted from this
            // Enter.
            if (MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
            {
                return new MotionVRPlusState_Running();
            }
            return base.Process();
        }
        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_ConnectionLost", "", MotionVRPlus_Manager.Verbose);
        }
        public override int GetStateID()
        {
            return (int)State.ConnectionLost;
        }
    }

    // Shutdown the SCN6 safely
    public class MotionVRPlusState_Closure : MotionVRPlusState
    {
        /// <summary>
        /// Pending normal close; it stays null until the first Process call starts it.
        /// </summary>
        private Task _result;

        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_Closure", "", MotionVRPlus_Manager.Verbose);
        }

        /// <summary>
        /// Starts a normal, non-emergency close once, then quits when it finishes. A link that has
        /// failed, or was never opened, quits right away without closing.
        /// </summary>
        public override StateMachine.State Process()
        {
            if (_result == null)
            {
                if (MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6() == null || MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6().FailureHappened)
                {
                    return new StateMachine.Quit(StateControl.SUCCESS);
                }
                // This also completes at once when the link is not ready, since CloseSCN6 closes
                // only a ready link.
                _result = MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6(false);
            }
            else if (_result.IsCompleted)
                return new StateMachine.Quit(StateControl.SUCCESS);

            // Wait the end of the command
            return base.Process();
        }

        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_Closure", "", MotionVRPlus_Manager.Verbose);
        }

        public override int GetStateID()
        {
            return (int)State.Closing;
        }
    }

    // Emergency Stop
    public class MotionVRPlusState_EmergencyStop : MotionVRPlusState
    {
        public override void Enter()
        {
            GameConsole.Log("[MotionVR+] Enter State_EmergencyStop", "", MotionVRPlus_Manager.Verbose);
            // The close is started but not awaited, and Process checks nothing, so no transition
            // out of this state comes from the state itself.
            MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6(true);
        }
        
        public override StateMachine.State Process()
        {
            return base.Process();
        }

        public override void Exit()
        {
            GameConsole.Log("[MotionVR+] Exit State_EmergencyStop", "", MotionVRPlus_Manager.Verbose);
        }

        public override int GetStateID()
        {
            return (int)State.EmergencyStop;
        }
    }
}
