/*
 * Drives the StaticVR force plates against simulated serial devices: a scene is started, frames
 * are stepped until the manager reports ready, and then port choice, weights, centre of pressure
 * and taring are checked. Other tests cover a port that never answers, time-based interpolation in
 * the smoothing, closing plates that were never activated, and finding a plate again after it
 * stopped sending. `DeviceSettings` and the scene are shared between tests, so each scene test
 * resets what it changed and quits the rig in a `finally` block.
 */
using System;
using System.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.PatientManager.Settings;
using Stubs.Devices;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StaticVRTests
    {
        [Fact]
        public void PlatesAreFoundReadAndTared()
        {
            Rig.SerialLink();
            // A port that answers another name.
            KforcePlate other = new KforcePlate(Rig.Pair("OTHER"), "SomethingElse");
            other.Start();
            Rig.LeftPlate.SetLoads(10, 10, 10, 10);
            Rig.RightPlate.SetLoads(20, 20, 20, 20);
            Rig.StartScene(staticVR: true, motionVR: false, motionVRPlus: false);
            ForcePlateDevice_KFORCEPlates plates = null;
            try
            {
                Assert.True(Rig.RunUntil(() => StaticVR_Manager.IsReady() && StaticVR_Manager.GetFlexibleModeCoP() != Vector2.zero, 20));
                // The readings settle over a few frames.
                Rig.RunFor(0.3);
                plates = ForcePlateDevice_KFORCEPlates.Current;
                Assert.Equal("/dev/ttyUSB-KFORCE-L", plates.GetLeftPlatform().GetSerialPort().PortName);
                Assert.Equal("/dev/ttyUSB-KFORCE-R", plates.GetRightPlatform().GetSerialPort().PortName);
                // The plates were found on the two KFORCE ports, and the probe never set the port
                // that answers another name streaming.
                Assert.False(other.Streaming);

                // Twice the load on the right plate: the CoP moves right, the weights follow.
                Assert.Equal(40, plates.GetWeight(WeightFlag.Left), 1);
                // Each plate sums its four sensors: 4 × 10 = 40 on the left and 4 × 20 = 80 on the
                // right, for a total of 120.
                Assert.Equal(80, plates.GetWeight(WeightFlag.Right), 1);
                Assert.Equal(120, plates.GetWeight(), 1);
                // Two of each plate's four sensors count as front: 2 × 10 + 2 × 20 = 60, which is
                // half the total because front and back carry equal loads.
                Assert.Equal(60, plates.GetWeight(WeightFlag.Front), 1);
                Assert.True(Rig.RunUntil(() => plates.GetCoP().x > 0.1f, 2));
                // Front and back loads are equal, so the CoP stays on the lateral axis.
                Assert.Equal(0, plates.GetCoP().y, 2);
                Assert.True(plates.GetRawCoP().x > 0.1f);

                // Leaning forward on the left plate moves its CoP forward.
                Rig.LeftPlate.SetLoads(0, 0, 20, 20);
                // With loads 0, 0, 20, 20 only the last two sensors bear weight, so the left
                // plate's CoP shifts forward and the combined CoP follows.
                Assert.True(Rig.RunUntil(() => plates.GetCoP().y > 0.1f, 2));
                Assert.True(Rig.RunUntil(() => StaticVR_Manager.GetFlexibleModeCoP().y > 0.1f, 2));

                // Taring stores the current loads as baselines, so the readings after it drop to
                // zero.
                plates.Tare();
                Rig.RunFor(0.3);
                Assert.Equal(0, plates.GetWeight());
                Assert.Equal(Vector2.zero, plates.GetCoP());
                // The left baseline holds the load at the moment of taring, 0 + 0 + 20 + 20 = 40,
                // not the 40 from four equal sensors.
                Assert.Equal(40, DeviceSettings.Singleton.KFORCE.leftBaseline.GetTotalWeight(), 1);
            }
            finally
            {
                // The tare wrote baselines into the shared settings singleton; empty ticks are put
                // back so later tests read raw loads.
                DeviceSettings.SetLeftBaseLine(new TickInformation());
                DeviceSettings.SetRightBaseLine(new TickInformation());
                Assert.True(Rig.Quit());
                other.Dispose();
            }
            // Quitting must have stopped both plates streaming, which shows that the closure
            // reached each serial port.
            Assert.False(Rig.LeftPlate.Streaming);
            Assert.False(Rig.RightPlate.Streaming);
        }

        [Fact]
        public void APortThatDoesNotAnswerIsReportedInvalidAndReleased()
        {
            Rig.Pair("SILENT");
            Exception failure = null;
            // The first callback receives the probe's failure; the other two are left empty
            // because only the failure matters here.
            KFORCEResearch research = new KFORCEResearch("/dev/ttyUSB-SILENT", (probe, e) => failure = e, probe => { }, probe => { });
            research.Start();
            Assert.True(Rig.WaitFor(() => failure != null, 10));
            Assert.IsType<TimeoutException>(failure);
            // After the timeout the probe must also give the port back, not only report it.
            Assert.True(Rig.WaitFor(() => !KFORCEResearch.OpenedOnPort("/dev/ttyUSB-SILENT"), 1));
        }

        [Fact]
        public void SamplesMillisecondsApartAreInterpolatedByTheirTimes()
        {
            // Asked at a date, the smoothing reads 50 ms later: half way between the two samples.
            DateTime now = DateTime.Now;
            KFORCEPlate.SimpleSmoothing smoothing = new KFORCEPlate.SimpleSmoothing();
            smoothing.AddTickInformation(new TickInformation(now.AddMilliseconds(40), 0, 10, 10, 10, 10));
            smoothing.AddTickInformation(new TickInformation(now.AddMilliseconds(60), 0, 20, 20, 20, 20));
            // The totals are 40 at +40 ms and 80 at +60 ms; reading at +50 ms falls half way,
            // giving (40 + 80) / 2 = 60.
            Assert.Equal(60, smoothing.GetSmoothedTickInformation(now).GetTotalWeight(), 2);
        }

        [Fact]
        public void PlatesNeverActivatedCloseAndLetTheApplicationQuit()
        {
            ForcePlateDevice_KFORCEPlates plates = new GameObject("Plates").AddComponent<ForcePlateDevice_KFORCEPlates>();
            // The component never connected, so the forced closure has nothing to wait for and
            // must allow quitting at once.
            plates.ForcedClosure();
            Assert.True(plates.QuitAllowed());
            PlayerLoop.Reset();
        }

        [Fact]
        public void APlateThatStopsSendingIsLostThenFoundAgain()
        {
            Rig.SerialLink();
            Rig.LeftPlate.SetLoads(10, 10, 10, 10);
            Rig.RightPlate.SetLoads(10, 10, 10, 10);
            Rig.StartScene(staticVR: true, motionVR: false, motionVRPlus: false);
            try
            {
                Assert.True(Rig.RunUntil(StaticVR_Manager.IsReady, 20));
                // Disposing the simulated right plate stops its data, which the manager must
                // detect as a lost connection.
                Rig.RightPlate.Dispose();
                Assert.True(Rig.RunUntil(() => StaticVR_Manager.GetState() == State.ConnectionLost, 10));
                // Away longer than a probe waits (5 s, plus a 2 s read time-out), so the probes give up.
                Rig.RunFor(8);
                // Restarting the same device must bring the manager back to ready without
                // restarting the scene.
                Rig.RightPlate.Start();
                Assert.True(Rig.RunUntil(StaticVR_Manager.IsReady, 20));
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
        }
    }
}
