/*
 * Accumulates analysis figures in two passes. UpdateSimpleResults is fed one sample at a time and
 * keeps the count, the duration and the CoG bounds. ComputeAdvancedResults walks the whole list
 * for the mean, the path length and the mean speed. The mean speed divides by the duration kept by
 * the first pass, so the samples must have gone through UpdateSimpleResults first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Device.Platform.Internal.Analysis
{
    /// <summary>
    /// Figures of an analysis. The centre-of-gravity figures use the real CoG (metres) of the
    /// samples taken while the plates were ready.
    /// </summary>
    [Serializable]
    public class AnalysisResult
    {
        // Kept up to date on each sample
        public int count = 0;
        /// <summary>
        /// Seconds from the first sample's date to the latest one's. Every sample counts, ready or
        /// not.
        /// </summary>
        public float duration = 0;
        public Vector2 minCoG = Vector2.zero;
        public Vector2 maxCoG = Vector2.zero;

        // Computed over all samples
        public Vector2 meanCoG = Vector2.zero;
        public float cogPathLength = 0;
        public float cogMeanSpeed = 0;

        private DateTime? _firstDate = null;
        /// <summary>
        /// Counts only ready samples. The first of them sets min and max directly, so a first CoG
        /// of (0.1, -0.2) becomes both bounds instead of being compared with zero.
        /// </summary>
        private int _cogCount = 0;

        public void UpdateSimpleResults(RecordedData data)
        {
            count++;
            if (_firstDate == null)
                _firstDate = data.date;
            duration = (float)(data.date - _firstDate.Value).TotalSeconds;

            if (!data.isStaticVRReady)
                return;

            Vector2 cog = data.staticVRRealCoG;
            minCoG = _cogCount == 0 ? cog : new Vector2(Mathf.Min(minCoG.x, cog.x), Mathf.Min(minCoG.y, cog.y));
            maxCoG = _cogCount == 0 ? cog : new Vector2(Mathf.Max(maxCoG.x, cog.x), Mathf.Max(maxCoG.y, cog.y));
            _cogCount++;
        }

        public void ComputeAdvancedResults(List<RecordedData> samples)
        {
            Vector2 sum = Vector2.zero;
            int cogSamples = 0;
            float path = 0;
            RecordedData previous = null;
            foreach (RecordedData sample in samples)
            {
                if (!sample.isStaticVRReady)
                    continue;

                sum += sample.staticVRRealCoG;
                cogSamples++;
                if (previous != null)
                    path += (sample.staticVRRealCoG - previous.staticVRRealCoG).magnitude;
                previous = sample;
            }

            meanCoG = cogSamples > 0 ? sum / cogSamples : Vector2.zero;
            cogPathLength = path;
            // The duration also spans samples that are not ready, so 0.5 m of path over 10 s gives
            // 0.05 m/s.
            cogMeanSpeed = duration > 0 ? path / duration : 0;
        }
    }
}
