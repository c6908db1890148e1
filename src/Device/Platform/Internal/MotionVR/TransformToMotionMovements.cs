/*
 * Each frame turns this object's pose relative to an origin transform into platform modifiers,
 * zeroes any of pitch, roll or heave whose follow flag is off, and sends the result. Surge goes to
 * the surge device only when followSurge is set, and Start supplies an origin if none is assigned.
 */
using UnityEngine;
using UsefulFunctions;
using Solvira.Device.Platform;

namespace Solvira.Device.Platform.Internal.MotionVR
{
public class TransformToMotionMovements : MonoBehaviour
{
    public Transform origin;
    
    public bool followPitch = true;
    public bool followRoll = true;
    public bool followHeave = true;
    public bool followSurge = false;

    /*
     * Start
     */
    void Start()
    {
        // Security Checks
        if (origin == null)
        {
            // SetParent keeps world pose by default, so the created origin sits at world zero with
            // no rotation, under this object's parent.
            GameObject __originObject = new GameObject(gameObject.name + "_Origin");
            __originObject.transform.SetParent(transform.parent);
            origin = __originObject.transform;
        }
    }

    /*
     * Update
     */
    void Update()
    {
        // Compute Logical modifiers
        LogicalModifiers __modifiers = LogicalModifiers.FromTransfroms(transform, origin, MotionVR_Manager.CurrentDynamicPlatformDevice);
        __modifiers.Pitch = (followPitch) ? __modifiers.Pitch : 0.0f;
        __modifiers.Roll = (followRoll) ? __modifiers.Roll : 0.0f;
        __modifiers.Heave = (followHeave) ? __modifiers.Heave : 0.0f;

        // Send them
        Solvira.Device.Platform.MotionVR.SendModifiers(__modifiers);
        
        // If follow surge
        if (followSurge)
        {
            MotionVRPlus_Manager.SendSurgeData(SurgeData.FromTransforms(transform, origin, MotionVRPlus_Manager.CurrentSurgeDevice, 1.0f));
        }
    }
}
}
