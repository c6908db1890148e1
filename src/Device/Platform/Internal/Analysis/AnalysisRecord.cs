/*
 * Collects timestamped samples of platform readiness, centre of gravity, modifiers, surge and
 * camera pose, adding each one only if it is not approximately equal to the last one kept. Every
 * kept sample updates the simple results at once. Compute passes the whole list to the same result
 * object for the advanced results, and GetResult returns that object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UsefulFunctions;
using Solvira.Device.Platform;

namespace Solvira.Device.Platform.Internal.Analysis {
    [Serializable]
public class AnalysisRecord
{
    /*
     * Attributes
     */
    private DateTime? _startDate = null;
    private List<RecordedData> _recordedData = new List<RecordedData>();
    
    // Results
    private AnalysisResult _analysisResult;
    
    /*
     * Getters & Setters
     */
    public float TotalSeconds
    {
        get
        {
            if (_startDate == null)
                return 0.0f;

            return (float)((TimeSpan)(DateTime.Now - _startDate)).TotalSeconds;
        }
    }

    public int Count
    {
        get
        {
            return _recordedData.Count;
        }
    }
    
    /*
     * Constructor
     */
    public AnalysisRecord()
    {
        // TotalSeconds measures elapsed time from this point, using local DateTime.Now.
        _startDate = DateTime.Now;
        _recordedData = new List<RecordedData>();
        _analysisResult = new AnalysisResult();
    }

    /*
     * Functions
     */
    public void Record(
        bool isStaticVRReady, Vector2 staticVRCoG, Vector2 staticVRRealCoG,
        bool isMotionVRReady, LogicalModifiers motionVRLogicialModifiers, 
        bool isMotionVRPlusReady, float motionVRPlusSurge, 
        Vector3 cameraLocalPosition, Quaternion cameraLocalRotation)
    {
        var __data = new RecordedData(
            DateTime.Now, 
            isStaticVRReady, staticVRCoG, staticVRRealCoG,
            isMotionVRReady, motionVRLogicialModifiers, 
            isMotionVRPlusReady, motionVRPlusSurge,
            cameraLocalPosition, cameraLocalRotation);

        // Check previous record
        if (_recordedData.Count == 0 || 
            !_recordedData[_recordedData.Count - 1].EqualsApproximatly(__data, 0.001f, 0.001f, 0.001f))
        {
            // The first sample is always kept; a later one is dropped when EqualsApproximatly,
            // with its three 0.001 tolerances, matches it to the last kept sample.
            _recordedData.Add(__data);
            _analysisResult.UpdateSimpleResults(__data);
        }
    }

    public void Compute()
    {
        // Runs over every sample kept so far, so it can be called more than once as recording goes
        // on.
        _analysisResult.ComputeAdvancedResults(_recordedData);
    }

    public AnalysisResult GetResult()
    {
        return _analysisResult;
    }
}
}
