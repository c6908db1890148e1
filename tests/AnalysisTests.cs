using System.Threading;
using Example;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AnalysisTests
    {
        [Fact]
        public void RepeatedEqualSamplesAreStoredOnce()
        {
            AnalysisRecord record = new AnalysisRecord();
            Record(record, true, new Vector2(0.1f, 0.2f));
            Record(record, true, new Vector2(0.1f, 0.2f));
            Record(record, true, new Vector2(0.1005f, 0.2f));
            Record(record, true, new Vector2(0.102f, 0.2f));
            Record(record, false, new Vector2(0.102f, 0.2f));
            Assert.Equal(3, record.Count);
            Assert.Equal(3, record.GetResult().count);
        }

        [Fact]
        public void ComputeGivesTheFiguresOfAKnownCoGPath()
        {
            AnalysisRecord record = new AnalysisRecord();
            Record(record, true, new Vector2(0f, 0f));
            Thread.Sleep(25);
            // Plates not ready: counted, but left out of the CoG figures.
            Record(record, false, new Vector2(1f, 1f));
            Record(record, true, new Vector2(0.03f, 0.04f));
            Thread.Sleep(25);
            Record(record, true, new Vector2(0.03f, 0f));
            record.Compute();

            AnalysisResult result = record.GetResult();
            Assert.Equal(4, result.count);
            Assert.Equal(new Vector2(0f, 0f), result.minCoG);
            Assert.Equal(new Vector2(0.03f, 0.04f), result.maxCoG);
            Assert.Equal(0.02f, result.meanCoG.x, 5);
            Assert.Equal(0.04f / 3, result.meanCoG.y, 5);
            Assert.Equal(0.09f, result.cogPathLength, 5);
            Assert.True(result.duration >= 0.04f);
            Assert.Equal(result.cogPathLength / result.duration, result.cogMeanSpeed, 5);
        }

        [Fact]
        public void TheStartRecordsWhileTheAnalysisBlockShows()
        {
            Rig.SerialLink();
            Rig.LeftPlate.SetLoads(10, 10, 10, 10);
            Rig.RightPlate.SetLoads(20, 20, 20, 20);
            Scene scene = Rig.StartScene(staticVR: true, motionVR: false, motionVRPlus: false);
            try
            {
                // Nothing is recorded before the plates are ready and the block shows.
                Assert.True(Rig.RunUntil(() => scene.Recorder.record.Count > 0, 20));
                Assert.True(StaticVR_Manager.IsReady() && scene.UI.AnalysisBlock.activeSelf);
                Rig.LeftPlate.SetLoads(0, 0, 20, 20);
                Assert.True(Rig.RunUntil(() => StaticVR_Manager.CurrentForcePlateDevice.GetCoP().x > 0.1f && StaticVR_Manager.CurrentForcePlateDevice.GetCoP().y > 0.1f, 2));
                // The block follows readiness a frame later.
                Rig.RunFor(0.1);

                Program.Execute(scene, "analysis");
                AnalysisResult result = scene.Recorder.record.GetResult();
                // Samples equal to the last one are not stored: one before leaning, one after.
                Assert.True(result.count >= 2);
                Assert.True(result.maxCoG.x > 0.01f && result.maxCoG.y > 0.01f);
                // Until both plates send, the CoP can stand on either plate alone, so the mean's x
                // is not fixed; no sample is behind the centre, and the lean is in front of it.
                Assert.True(result.meanCoG.y > 0f);
                Assert.True(result.cogPathLength > 0.01f);
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
        }

        private static void Record(AnalysisRecord record, bool platesReady, Vector2 cog)
        {
            record.Record(platesReady, cog, cog, false, null, false, 0, Vector3.zero, Quaternion.identity);
        }
    }
}
