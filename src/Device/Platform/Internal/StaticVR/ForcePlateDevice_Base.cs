/*
 * Base device component that the force-plate managers drive. It holds the plate geometry
 * (PlatformSetting), which combines two plates' centre-of-pressure readings into one normalised
 * value and converts between relative and real units. Subclasses create and run a state machine,
 * and GetState reports that machine's state, or Disabled. Closing runs in three steps: WantsToQuit
 * asks QuitAllowed, and ForcedClosure comes afterwards. The CoP and weight getters only log a
 * warning until a subclass overrides them.
 */
using System;
using UnityEngine;
using Solvira;
using Solvira.PatientManager.Settings;
using Solvira.Utility;
using Debug = UnityEngine.Debug;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class ForcePlateDevice_Base : MonoBehaviour
    {
    
        protected Vector2 _centerOfGravity;
        protected StateMachine _stateMachine;

        /// <summary>
        /// Geometry used by the CoP conversions; the default GetSize reads it directly.
        /// </summary>
        public PlatformSetting _platformModelSettings;

        /// <summary>
        /// platformSize is one plate's extent. platformSpace holds the gap between the plates on x
        /// and a signed offset on y. GetSize adds the absolute spacing to one plate's size.
        /// </summary>
        [System.Serializable]
        public class PlatformSetting
        {
            public Vector2 platformSize;
            public Vector2 platformSpace;

            /// <summary>
            /// Maps each plate's CoP from -1..1 to 0..1 (InverseLerp clamps it) and combines each
            /// axis with GetCoPAxis, then rescales to -1..1. Unlike ComputeCoP, it uses the signed
            /// spacing and never flips y.
            /// </summary>
            public Vector2 GetCoP(Vector2 leftCoP, float leftWeight, Vector2 rightCoP, float rightWeight)
            {
                float x = GetCoPAxis(Mathf.InverseLerp(-1, 1, leftCoP.x), leftWeight, Mathf.InverseLerp(-1, 1, rightCoP.x), rightWeight, this.platformSize.x, this.platformSize.x + this.platformSpace.x);
                float y = GetCoPAxis(Mathf.InverseLerp(-1, 1, leftCoP.y), leftWeight, Mathf.InverseLerp(-1, 1, rightCoP.y), rightWeight, this.platformSize.y, this.platformSize.y + this.platformSpace.y);
                return new Vector2(x - 0.5f, y - 0.5f) * 2;
            }

            /// <summary>
            /// Relative -1..1 becomes real units from the centre: size (0.5,0.6) and (1,-0.5) give
            /// (0.25,-0.15). ConvertCoPInverted undoes this, and a zero size axis there yields
            /// infinity or NaN.
            /// </summary>
            public Vector2 ConvertCoP(Vector2 relativeCoP)
            {
                Vector2 size = GetSize();
                return 0.5f * new Vector2(size.x * relativeCoP.x, size.y * relativeCoP.y);
            }
            public Vector2 ConvertCoPInverted(Vector2 realCOP)
            {
                Vector2 size = GetSize();
                return new Vector2(realCOP.x / (size.x * 0.5f), realCOP.y / (size.y * 0.5f));
            }

            /// <summary>
            /// The left plate spans 0 to size/totalSpace and the right plate spans
            /// 1-size/totalSpace to 1, and the right-weight share lerps between the two points.
            /// Example: size 0.4, totalSpace 0.5, all weight on the right and rightDelta 0.5 give
            /// 0.6, which GetCoP turns into 0.2. Under 2 total weight it returns the centre.
            /// </summary>
            private float GetCoPAxis(float leftDelta, float leftWeight, float rightDelta, float rightWeight, float size, float totalSpace)
            {
                if (leftWeight + rightWeight < 2)
                {
                    return 0.5f;
                }
                // 0 if on platforml, 1 if on platformr
                float d1 = (leftDelta * size / totalSpace);
                float d2 = (1 - size / totalSpace + rightDelta * size / totalSpace);
                return Mathf.Lerp(d1, d2, rightWeight / (leftWeight + rightWeight));
            }

            /// <summary>
            /// Zero total weight returns zero. The left plate takes the low end of x, and the sign
            /// of platformSpace.y picks which plate is low on y. Example: size (0.4,0.6), space
            /// (0.1,0) and both plates centred put left x at 0.4 and right x at 0.6, so equal
            /// weights give (0,0) and all weight on the left gives x -0.2.
            /// </summary>
            internal Vector2 ComputeCoP(Vector2 leftPlatformCoP, float leftWeight, Vector2 rightPlatformCoP, float rightWeight)
            {

                if (leftWeight + rightWeight == 0)
                {
                    return Vector2.zero;
                }

                Vector2 totalSize = GetSize();
                Vector2 leftCoP = (leftPlatformCoP + Vector2.one) / 2;
                Vector2 rightCoP = (rightPlatformCoP + Vector2.one) / 2;

                float leftCoPx = (leftCoP.x * platformSize.x / totalSize.x);
                float leftCoPy = (platformSpace.y >= 0 ? (leftCoP.y * platformSize.y / totalSize.y) : (1 - (1 - leftCoP.y) * platformSize.y / totalSize.y));
                float rightCoPx = (1 - (1 - rightCoP.x) * platformSize.x / totalSize.x);
                float rightCoPy = (platformSpace.y <= 0 ? (rightCoP.y * platformSize.y / totalSize.y) : (1 - (1 - rightCoP.y) * platformSize.y / totalSize.y));

                return (new Vector2(leftCoPx, leftCoPy) * leftWeight + new Vector2(rightCoPx, rightCoPy) * rightWeight) / (leftWeight + rightWeight) * 2 - Vector2.one;
            }

            public Vector2 GetSize()
            {
                return platformSize + new Vector2(Mathf.Abs(platformSpace.x), Mathf.Abs(platformSpace.y));
            }
        }

        public virtual void Initialize()
        {
            _stateMachine = new StateMachine();
        }

        public virtual void Update()
        {

        }

        /// <summary>
        /// Activate force plates and begin retrieval of data.
        /// </summary>
        public virtual void Activate()
        {

        }

        /// <summary>
        /// Returns Disabled when there is no machine or it is not running; otherwise it reads the
        /// current state's ID as a State value.
        /// </summary>
        public virtual State GetState()
        {
            if (_stateMachine == null || !_stateMachine.IsRunning())
            {
                return State.Disabled;
            }
            return (State)_stateMachine.GetStateID();
        }
        public virtual void Tare()
        {

        }

        public virtual Vector2 GetCoP()
        {
            Debug.LogWarning("GetCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 GetFlexibleModeCoP()
        {
            Debug.LogWarning("GetFlexibleModeCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual float GetWeight()
        {
            Debug.LogWarning("GetWeight isn't defined. Please create an override!");
            GetState();
            return 0;
        }

        public virtual Vector2 RealCoP(Vector2 relativeCoP)
        {
            Debug.LogWarning("RealCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 RelativeCoP(Vector2 realCoP)
        {
            Debug.LogWarning("RelativeCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 GetSize()
        {
            return _platformModelSettings.GetSize();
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
