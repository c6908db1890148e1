/*
 * Runs the MotionVRPlus surge actuator against a simulated actuator that records every text
 * command it receives. The scene tests check the connection handshake, how a surge value turns
 * into an actuator target, stopping, returning home before the quit completes, and an emergency
 * stop that drops the link. The last test checks the pure mapping helpers, and also the clamping
 * and equality of `SurgeData`.
 */
using System.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.MotionVRPlus;
using Xunit;

namespace Tests
{
    public class SurgeTests
    {
        [Fact]
        public void ActuatorConnectsMovesStopsAndGoesHomeBeforeQuitting()
        {
            Rig.SerialLink();
            // Commands left from earlier tests are counted so that `Skip(earlier)` looks only at
            // what this scene sends.
            int earlier = Rig.Actuator.ReceivedCommands().Count;
            Rig.StartScene(staticVR: false, motionVR: false, motionVRPlus: true);
            try
            {
                Assert.True(Rig.RunUntil(MotionVRPlus.IsReady, 10));
                // The initial speed and position, then the wanted data.
                Assert.Equal(new[] { "HELLO", "SPEED 750", "MOVE 0" }, Rig.Actuator.ReceivedCommands().Skip(earlier).Take(3));

                MotionVRPlus.SendSurge(0.5f);
                // A surge of 0.5 maps to 0.5 × −7000 = −3500 actuator units, as the mapping test
                // below also shows.
                Assert.True(Rig.RunUntil(() => Rig.Actuator.Target == -3500, 2));
                Assert.True(Rig.RunUntil(() => MotionVRPlus.GetData().Surge == 0.5f, 2));
                Assert.Equal(0.035f, MotionVRPlus.GetRealData().Surge, 4);

                MotionVRPlus.StopMoving();
                Assert.True(Rig.RunUntil(() => Rig.Actuator.ReceivedCommands().Last() == "STOP", 2));
                // The stop arrived before the actuator reached its target, so its target is left
                // short of −3500.
                Assert.True(Rig.Actuator.Target > -3500);
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
            // Closure brought it home before the quit went through.
            Assert.Equal(0, Rig.Actuator.Position);
            // The last `MOVE` the actuator saw is the return home, sent during closure.
            Assert.Equal("MOVE 0", Rig.Actuator.ReceivedCommands().Last(command => command.StartsWith("MOVE")));
        }

        [Fact]
        public void EmergencyStopClosesTheLinkAtOnce()
        {
            Rig.SerialLink();
            Example.Scene scene = Rig.StartScene(staticVR: false, motionVR: false, motionVRPlus: true);
            try
            {
                Assert.True(Rig.RunUntil(MotionVRPlus.IsReady, 10));
                scene.EmergencyButton.onClick.Invoke();
                // The emergency stop must set the state and also release the serial handle of the
                // current surge device.
                Assert.True(Rig.RunUntil(() => MotionVRPlus_Manager.GetState() == State.EmergencyStop && MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6() == null, 2));
                Assert.Equal("STOP", Rig.Actuator.ReceivedCommands().Last());
            }
            finally
            {
                Assert.True(Rig.Quit(2));
            }
        }

        [Fact]
        public void ActuatorValuesAndSurgeDataKeepTheirBounds()
        {
            // Speed scales with 7500: 0.5 gives 3750, 1.2 is clamped to 1 and gives 7500, and 0 is
            // raised to a floor of 100.
            Assert.Equal("100", DynamicSurgeDevice_MotionVRPlus.ActuatorSpeed(0));
            Assert.Equal("3750", DynamicSurgeDevice_MotionVRPlus.ActuatorSpeed(0.5f));
            Assert.Equal("7500", DynamicSurgeDevice_MotionVRPlus.ActuatorSpeed(1.2f));
            // The delta is surge × −7000, with the surge clamped to 0–1: −0.5 gives 0 and 1.5
            // gives −7000.
            Assert.Equal("0", DynamicSurgeDevice_MotionVRPlus.ActuatorDelta(-0.5f));
            Assert.Equal("-3500", DynamicSurgeDevice_MotionVRPlus.ActuatorDelta(0.5f));
            Assert.Equal("-7000", DynamicSurgeDevice_MotionVRPlus.ActuatorDelta(1.5f));

            // The constructor clamps the surge 1.5 to 1 and the speed −1 to 0.
            SurgeData data = new SurgeData(1.5f, -1f);
            Assert.Equal(1f, data.Surge);
            Assert.Equal(0f, data.Speed);
            // Equality compares the clamped values, and the hash codes agree with it.
            Assert.True(data == new SurgeData(1f, 0f));
            Assert.Equal(new SurgeData(1f, 0f).GetHashCode(), data.GetHashCode());
            Assert.True(data != new SurgeData(1f, 0.5f));
            // The operators accept null on either side without throwing.
            Assert.False(data == null);
            Assert.True((SurgeData)null == null);
        }
    }
}
