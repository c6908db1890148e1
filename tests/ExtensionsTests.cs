/*
 * Checks that GetRotation and GetPosition recover a 90 degree turn about y and the translation (1,
 * 2, 3) from a matrix. The assembly attribute stops xUnit from running tests in parallel, since
 * they share Rig's static state.
 */
using LIV.SDK.Unity;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void RotationAndPositionComeBackFromARotationAndTranslationMatrix()
        {
            // 90 degrees around y: x goes to -z and z goes to x; translation (1, 2, 3).
            Matrix4x4 matrix = new Matrix4x4
            {
                m00 = 0, m01 = 0, m02 = 1, m03 = 1,
                m10 = 0, m11 = 1, m12 = 0, m13 = 2,
                m20 = -1, m21 = 0, m22 = 0, m23 = 3,
                m33 = 1
            };

            Quaternion rotation = matrix.GetRotation();
            Quaternion expected = Quaternion.Euler(0, 90, 0);
            // Each component is compared to 4 decimals, so the quaternion's sign must match as
            // well.
            Assert.Equal(expected.x, rotation.x, 4);
            Assert.Equal(expected.y, rotation.y, 4);
            Assert.Equal(expected.z, rotation.z, 4);
            Assert.Equal(expected.w, rotation.w, 4);
            Assert.Equal(new Vector3(1, 2, 3), matrix.GetPosition());
        }
    }
}
