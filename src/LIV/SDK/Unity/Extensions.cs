/*
 * Extension methods that read a Matrix4x4's translation column and derive its rotation as a
 * quaternion. Each rotation component's magnitude comes from the diagonal, and _copysign then
 * takes the signs of x, y and z from the off-diagonal differences.
 */
using Solvira.Utility;
using UnityEngine;

namespace LIV.SDK.Unity
{
    public static class Extensions
    {
        //avec quelques algos
        private static float _copysign(float sizeval, float signval)
        {
            // Mathf.Sign returns 1 for zero, so a zero sign value keeps the magnitude positive.
            if (Mathf.Sign(signval) != 1)
                return -Mathf.Abs(sizeval);
            return Mathf.Abs(sizeval);
        }

        public static Quaternion GetRotation(this Matrix4x4 matrix)
        {
            Quaternion rotation = new Quaternion();
            // Each sum is clamped at zero before the square root, so rounding error can't give
            // NaN. w is never negative.
            rotation.w = Mathf.Sqrt(Mathf.Max(0, 1 + matrix.m00 + matrix.m11 + matrix.m22)) / 2;
            rotation.x = Mathf.Sqrt(Mathf.Max(0, 1 + matrix.m00 - matrix.m11 - matrix.m22)) / 2;
            rotation.y = Mathf.Sqrt(Mathf.Max(0, 1 - matrix.m00 + matrix.m11 - matrix.m22)) / 2;
            rotation.z = Mathf.Sqrt(Mathf.Max(0, 1 - matrix.m00 - matrix.m11 + matrix.m22)) / 2;
            rotation.x = _copysign(rotation.x, matrix.m21 - matrix.m12);
            rotation.y = _copysign(rotation.y, matrix.m02 - matrix.m20);
            rotation.z = _copysign(rotation.z, matrix.m10 - matrix.m01);
            return rotation;
        }

        public static Vector3 GetPosition(this Matrix4x4 matrix)
        {
            return new Vector3(matrix.m03, matrix.m13, matrix.m23);
        }
    }
}
