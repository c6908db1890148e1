/*
 * Drives one State object at a time under a single lock, so Process and ForceState can be called
 * from different threads. The lock is re-entrant for the same thread, so a state that calls
 * ForceState from its own Enter, Process or Exit does not block. GetStateID gives the current
 * state's integer, which DynamicPlatformDevice_Base.GetState casts to State, and 0 once the
 * machine has stopped, which matches State.Disabled.
 */
using Solvira.Device.Platform;

namespace Solvira.Utility
{
    public enum StateControl { SUCCESS, FAILURE }

    /// <summary>
    /// Runs one state at a time: when Process returns another state, the old one exits and the new
    /// one enters. Stop and Quit end the machine.
    /// </summary>
    public class StateMachine
    {
        public abstract class State
        {
            public virtual void Enter()
            {
            }

            /// <summary>
            /// Returning the same instance keeps the state; the machine compares states by
            /// reference.
            /// </summary>
            public virtual State Process()
            {
                return this;
            }

            public virtual void Exit()
            {
            }

            public virtual int GetStateID()
            {
                return 0;
            }
        }

        public class Stop : State
        {
            /// <summary>
            /// ForceState never stores a Stop, so the machine itself does not read this code.
            /// </summary>
            public readonly int Code;

            public Stop() : this(0)
            {
            }

            public Stop(int code)
            {
                Code = code;
            }

            public Stop(PlatformErrorCode code) : this((int)code)
            {
            }

            public Stop(StateControl code) : this((int)code)
            {
            }
        }

        public class Quit : Stop
        {
            public Quit()
            {
            }

            public Quit(int code) : base(code)
            {
            }

            public Quit(PlatformErrorCode code) : base(code)
            {
            }

            public Quit(StateControl code) : base(code)
            {
            }
        }

        private readonly object _lock = new object();
        private State _current;

        public StateMachine()
        {
        }

        public StateMachine(State first)
        {
            ForceState(first);
        }

        public void Process()
        {
            lock (_lock)
            {
                if (_current == null)
                    return;

                State next = _current.Process();
                // A new instance of the same class counts as a change, so the old instance gets
                // its Exit and the new one its Enter.
                if (next != _current)
                    ForceState(next);
            }
        }

        public bool IsRunning()
        {
            return _current != null;
        }

        public int GetStateID()
        {
            return _current?.GetStateID() ?? 0;
        }

        /// <summary>
        /// Exits the current state and enters the given one; none, or a Stop, ends the machine.
        /// </summary>
        public void ForceState(State state = null)
        {
            lock (_lock)
            {
                _current?.Exit();
                // A Stop or Quit given here has neither Enter nor Exit called; the old state's
                // Exit still runs first.
                _current = state is Stop ? null : state;
                _current?.Enter();
            }
        }
    }
}
