using System;
using System.Collections.Generic;

namespace Solvira.Math
{
    /// <summary>
    /// Keeps the last values with the time each came in, and averages the recent ones with weights
    /// falling linearly with their age.
    /// </summary>
    public class TimeScaledAverage<T>
    {
        private readonly int _capacity;
        private readonly Queue<KeyValuePair<DateTime, T>> _values = new Queue<KeyValuePair<DateTime, T>>();

        public TimeScaledAverage(int capacity)
        {
            _capacity = capacity;
        }

        public void AddValue(T value)
        {
            _values.Enqueue(new KeyValuePair<DateTime, T>(DateTime.Now, value));
            while (_values.Count > _capacity)
                _values.Dequeue();
        }

        /// <summary>
        /// The newest value weighs most, and the weight reaches zero at the given age; the newest
        /// value alone when none is young enough.
        /// </summary>
        public T GetLinearSmoothAvg(float seconds)
        {
            DateTime now = DateTime.Now;
            dynamic sum = null;
            float weights = 0;
            T newest = default;
            foreach (KeyValuePair<DateTime, T> entry in _values)
            {
                newest = entry.Value;
                float weight = 1 - (float)(now - entry.Key).TotalSeconds / seconds;
                if (weight <= 0)
                    continue;
                sum = sum == null ? (dynamic)entry.Value * weight : sum + (dynamic)entry.Value * weight;
                weights += weight;
            }
            return weights > 0 ? (T)(sum / weights) : newest;
        }
    }
}
