/*
 * Holds one sample of the four corner loads with its device tick and wall-clock time, built from
 * numbers or from a 17-byte hex frame. The frame constructors read the tick from bytes 3-4 and
 * each corner from three big-endian bytes divided by 10000. The ref constructor also turns the
 * tick step since the previous frame into a time. Arithmetic operators, used for baseline
 * subtraction, act on the loads and keep the left operand's time and tick. Lerp and DateLerp
 * interpolate between two samples for smoothing.
 */
namespace Solvira.Device.Platform.Internal.StaticVR
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json;
    using UnityEngine;

    [Serializable]
    public class TickInformation
    {
        /// <summary>
        /// Milliseconds per device tick, used to turn tick steps into time.
        /// </summary>
        public static float TickToMillisecond => 0.010660413f;

        public float frontLeft;
        public float frontRight;
        public float rearLeft;
        public float rearRight;

        /// <summary>
        /// Tick and time are not serialized, so a sample restored from storage comes back with
        /// default values for both.
        /// </summary>
        [NonSerialized] [JsonIgnore] public int ticks;
        [NonSerialized] [JsonIgnore] public DateTime realTime;

        public TickInformation()
        {
            realTime = DateTime.Now;
            ticks = 0;
            frontLeft = 0;
            frontRight = 0;
            rearLeft = 0;
            rearRight = 0;
        }

        /// <summary>
        /// Leaves realTime at its default, so samples built this way carry no time.
        /// </summary>
        public TickInformation(float frontLeft, float frontRight, float rearLeft, float rearRight)
        {
            realTime = default;
            ticks = 0;
            this.frontLeft = frontLeft;
            this.frontRight = frontRight;
            this.rearLeft = rearLeft;
            this.rearRight = rearRight;
        }

        public TickInformation(DateTime realTime, int ticks, float frontLeft, float frontRight, float rearLeft, float rearRight)
        {
            this.realTime = realTime;
            this.ticks = ticks;
            this.frontLeft = frontLeft;
            this.frontRight = frontRight;
            this.rearLeft = rearLeft;
            this.rearRight = rearRight;
        }

        public TickInformation(TickInformation other)
        {
            realTime = other.realTime;
            ticks = other.ticks;
            frontLeft = other.frontLeft;
            frontRight = other.frontRight;
            rearLeft = other.rearLeft;
            rearRight = other.rearRight;
        }

        /// <summary>
        /// Frame layout by index: 0-2 marker, 3-4 tick, 5-7 rear left, 8-10 rear right, 11-13 front
        /// right, 14-16 front left. Example: bytes 00 27 10 parse as 0x002710 = 10000, a load of 1.
        /// </summary>
        public TickInformation(List<string> hexList)
        {
            ticks = GetValueFromInformation(hexList, 3, 2);
            realTime = DateTime.Now;
            frontLeft = GetValueFromInformation(hexList, 14, 3) / 10000f;
            frontRight = GetValueFromInformation(hexList, 11, 3) / 10000f;
            rearLeft = GetValueFromInformation(hexList, 5, 3) / 10000f;
            rearRight = GetValueFromInformation(hexList, 8, 3) / 10000f;
        }

        /// <summary>
        /// Dates this frame from the previous one by adding the tick step, wrapped at 0x4949 and
        /// scaled by TickToMillisecond, to the previous frame's read time. Both refs then move on
        /// to this frame.
        /// </summary>
        public TickInformation(List<string> hexList, ref int previousTick, ref DateTime previousDate)
        {
            ticks = GetValueFromInformation(hexList, 3, 2);
            // A previous tick of -1 resets the reference to this frame's own tick.
            if (previousTick == -1)
            {
                previousTick = ticks;
                previousDate = DateTime.Now;
            }

            // Example: a previous tick of 0x4945 and this tick of 0x0003 give (0x4949 + 3 -
            // 0x4945) % 0x4949 = 7 ticks, about 0.075 ms.
            realTime = previousDate.AddMilliseconds((0x4949 + ticks - previousTick) % 0x4949 * TickToMillisecond);
            frontLeft = GetValueFromInformation(hexList, 14, 3) / 10000f;
            frontRight = GetValueFromInformation(hexList, 11, 3) / 10000f;
            rearLeft = GetValueFromInformation(hexList, 5, 3) / 10000f;
            rearRight = GetValueFromInformation(hexList, 8, 3) / 10000f;

            previousTick = ticks;
            // previousDate becomes the read time rather than realTime, so each frame is anchored
            // on when the previous frame was decoded.
            previousDate = DateTime.Now;
        }

        /// <summary>
        /// Joins the hex texts in order and parses them as one hex number, so earlier bytes are
        /// more significant; a non-hex entry throws FormatException.
        /// </summary>
        private int GetValueFromInformation(List<string> information, int startIndex, int count)
        {
            return int.Parse(string.Join("", information.GetRange(startIndex, count)), NumberStyles.HexNumber);
        }

        public TimeSpan GetAge()
        {
            return DateTime.Now - realTime;
        }

        internal DateTime GetDate()
        {
            return realTime;
        }

        /// <summary>
        /// Sums every corner whose bit overlaps the flag, so a combined flag adds several corners.
        /// </summary>
        public float GetWeight(PlatformWeightFlag flag)
        {
            float weight = 0;
            if (CheckFlag(flag, PlatformWeightFlag.FrontLeft))
            {
                weight += frontLeft;
            }
            if (CheckFlag(flag, PlatformWeightFlag.FrontRight))
            {
                weight += frontRight;
            }
            if (CheckFlag(flag, PlatformWeightFlag.RearLeft))
            {
                weight += rearLeft;
            }
            if (CheckFlag(flag, PlatformWeightFlag.RearRight))
            {
                weight += rearRight;
            }
            return weight;
        }

        private bool CheckFlag(PlatformWeightFlag flag, PlatformWeightFlag needed)
        {
            return (flag & needed) != PlatformWeightFlag.Nothing;
        }

        /// <summary>
        /// When one operand is null, the other operand itself is returned, not a copy.
        /// </summary>
        public static TickInformation operator +(TickInformation t, TickInformation u)
        {
            if (t == null && u == null)
                return new TickInformation();

            if (t == null)
                return u;

            if (u == null)
                return t;

            return new TickInformation(t.realTime, t.ticks, t.frontLeft + u.frontLeft, t.frontRight + u.frontRight, t.rearLeft + u.rearLeft, t.rearRight + u.rearRight);
        }

        /// <summary>
        /// Adds u scaled by -1; a null u scales to a zero sample, so the result is a new sample
        /// with t's loads.
        /// </summary>
        public static TickInformation operator -(TickInformation t, TickInformation u)
        {
            return t + u * -1f;
        }

        public static TickInformation operator *(TickInformation t, float n)
        {
            if (t == null)
                return new TickInformation();

            return new TickInformation(t.realTime, t.ticks, t.frontLeft * n, t.frontRight * n, t.rearLeft * n, t.rearRight * n);
        }

        public static TickInformation operator /(TickInformation t, float n)
        {
            return t * (1f / n);
        }

        public static TickInformation operator *(float n, TickInformation t)
        {
            return new TickInformation(t.realTime, t.ticks, t.frontLeft * n, t.frontRight * n, t.rearLeft * n, t.rearRight * n);
        }

        public float GetTotalWeight()
        {
            return frontLeft + frontRight + rearLeft + rearRight;
        }

        public override string ToString()
        {
            return $"TickInformation{{{ticks}; {frontLeft}; {frontRight}; {rearLeft}; {rearRight}}}";
        }

        /// <summary>
        /// Uses the four-load constructor, so the result has tick 0 and a default time.
        /// </summary>
        internal static TickInformation Lerp(TickInformation tickInformation1, TickInformation tickInformation2, float delta)
        {
            return new TickInformation(Mathf.Lerp(tickInformation1.frontLeft, tickInformation2.frontLeft, delta),
                Mathf.Lerp(tickInformation1.frontRight, tickInformation2.frontRight, delta),
                Mathf.Lerp(tickInformation1.rearLeft, tickInformation2.rearLeft, delta),
                Mathf.Lerp(tickInformation1.rearRight, tickInformation2.rearRight, delta));
        }

        internal static TickInformation DateLerp(TickInformation tickInformation1, TickInformation tickInformation2, DateTime dateWithLatency)
        {
            var d1 = tickInformation1.GetDate();
            var d2 = tickInformation2.GetDate();
            // Times are taken in milliseconds from the first sample, so the float cast keeps them
            // precise. InverseLerp clamps it to 0..1.
            float delta = Mathf.InverseLerp(0f, (float)(d2 - d1).TotalMilliseconds, (float)(dateWithLatency - d1).TotalMilliseconds);
            return Lerp(tickInformation1, tickInformation2, delta);
        }
    }
}
