using System.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.MotionVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MotionVRTests
    {
        private static bool Received(int[] targets)
        {
            return Rig.Platform.ReceivedTargets().Any(received => received.SequenceEqual(targets));
        }

        [Fact]
        public void PlatformConnectsRunsScalesStopsAndClosesBeforeQuitting()
        {
            Rig.SerialLink();
            Example.Scene scene = Rig.StartScene(staticVR: false, motionVR: true, motionVRPlus: false);
            try
            {
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Initialization, 10));
                // While initializing, the platform runs at the low speed 0.02; once running, it
                // runs at 1.
                Assert.Equal(0.02f, Rig.Platform.Speed, 3);
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Running, 10));
                Assert.Equal(1f, Rig.Platform.Speed, 3);

                // Half pitch: cylinders 0 and 1 shorten and 2 and 3 lengthen by
                // 0.075 m x tan(5 deg) / tan(10 deg) = 0.0372 m from the 0.125 m neutral, scaled by
                // 65535 / 0.2 m.
                MotionVR.SendModifiers(new LogicalModifiers(0.5f, 0, 0));
                Assert.True(Rig.WaitFor(() => Received(new[] { 28766, 28766, 53153, 53153 }), 2));
                Assert.Equal(0, Rig.Platform.BadFrames);

                MotionVR_Manager.FactorFront = 0.5f;
                MotionVR.SendModifiers(new LogicalModifiers(0.5f, 0, 0));
                // A quarter pitch: 0.075 m x tan(2.5 deg) / tan(10 deg) = 0.0186 m.
                Assert.True(Rig.WaitFor(() => Received(new[] { 34874, 34874, 47045, 47045 }), 2));
                // The sent pitch is the requested 0.5 scaled by the front factor of 0.5.
                Assert.Equal(0.25f, MotionVR_Manager.GetSentModifiers().Pitch, 3);

                // The tracked object tilted forward by a quarter of the amplitude.
                scene.Tracked.localEulerAngles = new Vector3(2.5f, 0, 0);
                // The tilt gives a pitch of 0.25, which the front factor of 0.5, still in force,
                // halves to 0.125.
                Assert.True(Rig.RunUntil(() => Mathf.Abs(MotionVR_Manager.GetSentModifiers().Pitch - 0.125f) < 0.001f, 1));

                // Manual control takes over from what the scene sends.
                MotionVR_Manager.ManualControlEnabled = true;
                Input.SetAxisRaw("Horizontal", -1);
                Input.SetKey(KeyCode.KeypadMinus, true);
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetSentModifiers().Roll == -1 && MotionVR_Manager.GetSentModifiers().Heave == -1, 1));
                MotionVR.SendModifiers(new LogicalModifiers(0, 1, 0));
                // The scene asks for roll 1, but while manual control is on, the manual roll of -1
                // is what gets sent.
                Assert.Equal(-1, MotionVR_Manager.GetSentModifiers().Roll);
                MotionVR_Manager.ManualControlEnabled = false;

                MotionVR_Manager.SetFactorPreset(0.2f);
                // SetFactorPreset starts a coroutine at once; the rear factor reaches 0.2 only
                // after frames have run that coroutine to its end.
                Assert.True(MotionVR_Manager.IsPresetCoroutineRunning());
                Assert.True(Rig.RunUntil(() => !MotionVR_Manager.IsPresetCoroutineRunning(), 2));
                Assert.Equal(0.2f, MotionVR_Manager.FactorRear, 3);

                // Quitting waits for the closure.
                Application.Quit();
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Closing, 1));
                Rig.RunFor(1);
                // A second of frames after the quit began, the player loop has still not quit,
                // because the closure is not yet done.
                Assert.False(PlayerLoop.HasQuit);
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
            // Closure held the cylinders, then lowered them, before the quit went through.
            Assert.Contains(Rig.Platform.ReceivedTargets(), targets => targets.All(target => target == 40958));
            // The last set received holds only 512, so the lowering came after the hold at 40958
            // that was checked above.
            Assert.True(Rig.Platform.ReceivedTargets().Last().All(target => target == 512));
        }

        [Fact]
        public void ClosureReopensALostPortAndLowersThePlatform()
        {
            Rig.SerialLink();
            Rig.StartScene(staticVR: false, motionVR: true, motionVRPlus: false);
            try
            {
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Running, 15));
                Assert.Equal(1f, Rig.Platform.Speed, 3);

                // The port lost just as the shutdown begins.
                DynamicPlatformDevice_MotionVR.Current.CloseSerialPort();
                Application.Quit();
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Closing, 1));
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
            Assert.Equal(0.02f, Rig.Platform.Speed, 3);
            Assert.True(Rig.Platform.Targets.All(target => target == 512));
        }

        [Fact]
        public void EmergencyStopStopsSendingAndLetsQuitAtOnce()
        {
            Rig.SerialLink();
            Example.Scene scene = Rig.StartScene(staticVR: false, motionVR: true, motionVRPlus: false);
            try
            {
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.Running, 15));
                scene.EmergencyButton.onClick.Invoke();
                Assert.True(Rig.RunUntil(() => MotionVR_Manager.GetState() == State.EmergencyStop, 2));

                int frames = Rig.Platform.FrameCount;
                MotionVR.SendModifiers(new LogicalModifiers(0.5f, 0, 0));
                Rig.RunFor(0.5);
                Assert.Equal(frames, Rig.Platform.FrameCount);

                MotionVR_Manager.ForceHeightInEmergency(0.5f);
                Assert.True(Rig.RunUntil(() => Rig.Platform.Targets.All(target => target == 32768), 2));
                Assert.Equal(0.02f, Rig.Platform.Speed, 3);
            }
            finally
            {
                // Two seconds are enough here, against the default of 30, because in emergency
                // stop the quit does not wait for a closure.
                Assert.True(Rig.Quit(2));
            }
        }

        [Fact]
        public void ModifiersFromATiltedAndRaisedTransform()
        {
            DynamicPlatformDevice_MotionVR device = new GameObject("Platform").AddComponent<DynamicPlatformDevice_MotionVR>();
            Transform origin = new GameObject("Origin").transform;
            Transform tracked = new GameObject("Tracked").transform;
            tracked.position = new Vector3(0, 0.0375f, 0);
            tracked.localEulerAngles = new Vector3(5, 0, 2.5f);

            LogicalModifiers modifiers = LogicalModifiers.FromTransfroms(tracked, origin, device);

            // 5 degrees of a 20 degree amplitude is half, 0.0375 m of a 0.15 m stroke is half.
            Assert.Equal(0.5f, modifiers.Pitch, 3);
            // A 2.5 degree turn about z, a quarter of the amplitude, comes out as a negative roll;
            // this is checked to 2 decimals only.
            Assert.Equal(-0.25f, modifiers.Roll, 2);
            Assert.Equal(0.5f, modifiers.Heave, 3);
            // Neither Rig.StartScene nor Rig.Quit runs here, so the player loop is reset directly
            // for the tests that follow.
            PlayerLoop.Reset();
        }
    }
}
