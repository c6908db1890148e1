using UnityEngine;

namespace UsefulFunctions
{
    public static class Approximation
    {
        /// <summary>
        /// True when no difference is larger than the tolerance.
        /// </summary>
        public static bool Near(float tolerance, params float[] differences)
        {
            foreach (float difference in differences)
                if (Mathf.Abs(difference) > tolerance)
                    return false;
            return true;
        }
    }
}
