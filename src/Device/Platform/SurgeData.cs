namespace Solvira.Device.Platform
{
	using System;
	using UnityEngine;
	using Random = UnityEngine.Random;
	using Solvira.Device.Platform.Internal.MotionVRPlus;

	/// <summary>
	/// Describe the position and orientation of the Motion platform
	/// <para>Value are limited between 0 to 1.</para>
	/// </summary>
	[Serializable]
	public class SurgeData
	{
		[SerializeField, Range(0, 1)] private float _surge;
        [SerializeField, Range(0, 1)] private float _speed;

		/// <summary>
		/// Surge and speed are both stored as 0..1 fractions; a larger value is clamped to 1, and a
		/// negative one to 0.
		/// </summary>
		public float Surge { get { return Mathf.Clamp01(_surge); } set { _surge = Mathf.Clamp01(value); } }
		public float Speed { get { return Mathf.Clamp01(_speed); } set { _speed = Mathf.Clamp01(value); } }

		public SurgeData(float surge, float speed)
		{
			Surge = surge;
			Speed = speed;
		}

		public SurgeData(SurgeData other)
		{
			this.Surge = other.Surge;
			this.Speed = other.Speed;
		}

		/// <summary>
		/// Linearly interpolates between two SurgeData objects.
		/// </summary>
		/// <param name="a">Start value, returned when t = 0.</param>
		/// <param name="b">End value, returned when t = 1.</param>
		/// <param name="t">Value used t interpolate. It will be clamped between the range [0,1].</param>
		public static SurgeData Lerp(SurgeData a, SurgeData b, float t)
		{
			return new SurgeData(
				Mathf.Lerp(a.Surge, b.Surge, t),
				Mathf.Lerp(a.Speed, b.Speed, t)
			);
		}

		/// <summary>
		/// Convert a local transform in a Surge data.
		/// </summary>
		/// <param name="localObject"></param>
		/// <param name="baseTransform"></param>
		/// <param name="device"></param>
		/// <param name="speed"></param>
		/// <returns></returns>
		public static SurgeData FromTransforms(Transform localObject, Transform baseTransform, DynamicSurgeDevice_MotionVRPlus device, float speed = 1f)
		{
			SurgeData result = new SurgeData(0,0);

			// Surge covers the whole amplitude, not half of it as with pitch, roll and heave, so
			// the base position maps to 0 and one full amplitude ahead maps to 1. Being behind the
			// base clamps to 0.
			result.Surge = (localObject.position.z - baseTransform.position.z) / device.MaxSurgeAmplitude;
			result.Speed = speed;

			Debug.Log("SurgeFromTransform : " + result.Surge + "(" + localObject.position + baseTransform.position + ")");

			return result;
		}

		public override string ToString()
		{
			return "MotionVRPlusData { " + "Surge : " + _surge + ", Speed : "+_speed+" }";
		}

        /// <summary>
        /// The hash follows the values, as Equals does, so two equal instances give the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Surge.GetHashCode() ^ Speed.GetHashCode();
        }

        public override bool Equals(object obj)
        {
			var data = obj as SurgeData;
			// When obj is not a SurgeData, data is null and both comparisons are against null, so
			// the result is false.
			return Surge == data?.Surge && Speed == data?.Speed;
        }

        public static bool operator ==(SurgeData data1, SurgeData data2)
        {
            // The reference check comes first so that the null case never calls Equals on a null
            // instance.
            if (ReferenceEquals(data1, null))
				return ReferenceEquals(data2, null);

			return data1.Equals(data2);
        }

        public static bool operator !=(SurgeData data1, SurgeData data2)
        {
            return !(data1 == data2);
        }
    }
}
