using System.Collections;
using UnityEngine;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    /// <summary>
    /// Base of the dynamic platforms: state machine, amplitudes and the direction factors that
    /// scale what is sent.
    /// </summary>
    public abstract class DynamicPlatformDevice_Base : MonoBehaviour
    {
        public static DynamicPlatformDevice_Base Current => MotionVR_Manager.CurrentDynamicPlatformDevice;

        protected StateMachine _stateMachine;

        /// <summary>
        /// Full pitch and roll amplitudes in degrees, and the full heave stroke in metres (0.125 m
        /// ± 0.075 m).
        /// </summary>
        [SerializeField]
        public float MaxPitchAmplitude = 20f;
        [SerializeField]
        public float MaxRollAmplitude = 20f;
        [SerializeField]
        public float MaxHeaveAmplitude = 0.15f;

        /// <summary>
        /// Direction factors between 0 and 1, read and written through the manager.
        /// </summary>
        internal float _factorGlobal = 1f;
        internal float _factorFront = 1f;
        internal float _factorRear = 1f;
        internal float _factorLeft = 1f;
        internal float _factorRight = 1f;
        internal float _factorTop = 1f;
        internal float _factorBottom = 1f;

        private Coroutine _presetCoroutine = null;
        private const float PRESET_DURATION = 1f;

        public virtual void Initialize()
        {
            _stateMachine = new StateMachine();
        }

        public virtual void Update()
        {
        }

        public virtual void Activate()
        {
        }

        public virtual State GetState()
        {
            if (_stateMachine == null || !_stateMachine.IsRunning())
                return State.Disabled;
            return (State)_stateMachine.GetStateID();
        }

        internal abstract void Send(LogicalModifiers logicalModifiers);

        /// <summary>
        /// A forward pitch is scaled by the front factor and a backward one by the rear, roll by
        /// the right or left factor, heave by the top or bottom factor.
        /// </summary>
        internal LogicalModifiers ApplyFactors(LogicalModifiers modifiers)
        {
            return new LogicalModifiers(
                modifiers.Pitch * (modifiers.Pitch > 0 ? _factorFront : _factorRear),
                modifiers.Roll * (modifiers.Roll > 0 ? _factorRight : _factorLeft),
                modifiers.Heave * (modifiers.Heave > 0 ? _factorTop : _factorBottom));
        }

        internal void SetFactorPreset(float percentage)
        {
            if (_presetCoroutine != null)
                StopCoroutine(_presetCoroutine);
            _presetCoroutine = StartCoroutine(FactorPreset(percentage));
        }

        internal bool IsPresetCoroutineRunning()
        {
            return _presetCoroutine != null;
        }

        private IEnumerator FactorPreset(float percentage)
        {
            float[] start = { _factorGlobal, _factorFront, _factorRear, _factorLeft, _factorRight, _factorTop, _factorBottom };
            float time = 0;
            while (time < PRESET_DURATION)
            {
                time += Time.deltaTime;
                float t = time / PRESET_DURATION;
                _factorGlobal = Mathf.Lerp(start[0], percentage, t);
                _factorFront = Mathf.Lerp(start[1], percentage, t);
                _factorRear = Mathf.Lerp(start[2], percentage, t);
                _factorLeft = Mathf.Lerp(start[3], percentage, t);
                _factorRight = Mathf.Lerp(start[4], percentage, t);
                _factorTop = Mathf.Lerp(start[5], percentage, t);
                _factorBottom = Mathf.Lerp(start[6], percentage, t);
                yield return new WaitForEndOfFrame();
            }
            _presetCoroutine = null;
        }

        /// <summary>
        /// Step 1
        /// </summary>
        public bool WantsToQuit()
        {
            return QuitAllowed();
        }

        /// <summary>
        /// Step 3
        /// </summary>
        public virtual void ForcedClosure()
        {
        }

        /// <summary>
        /// Step 2
        /// </summary>
        public virtual bool QuitAllowed(bool silentMode = false)
        {
            return true;
        }

        public void CloseDevice()
        {
        }
    }
}
