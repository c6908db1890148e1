using System;
using Solvira.PatientManager;
using UnityEngine.Events;
using Xunit;

namespace Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every one; Rig.Connect
        /// does its work once per process, but the connection wait is repeated each time.
        /// </summary>
        public CommunicationTests()
        {
            Rig.Connect();
            Assert.True(Rig.RunUntil(() => Client.Connected, 10), "the module did not connect");
        }

        [Fact]
        public void TheModuleConnectsWithItsProjectModuleID()
        {
            Assert.True(Rig.PatientManagerSaid(line => line == "connected moduleID=solvira-balance"));
        }

        [Fact]
        public void InitializeSetsEachParameterWithItsTypeAndSkipsAnUnknownOne()
        {
            bool initialized = false;
            UnityAction listener = () => initialized = true;
            Communication.OnInitialization.AddListener(listener);
            try
            {
                // The unknown key comes first in the message; the checks below show that the four
                // known keys are still set.
                Assert.True(SendUntil(() => Rig.PatientManager().StandardInput.WriteLine("parameter@initialize {\"unknown\":1,\"sessionDuration\":90,\"platformAmplitude\":0.25,\"exerciseSide\":\"left\",\"showCenterOfPressure\":false}"),
                    () => initialized), "OnInitialization was not fired");
                // Equal<object> compares boxed values, so the type counts as well: an int 90
                // passes, but a float 90 would not.
                Assert.Equal<object>(90, GPv3.GetParameterTuple("sessionDuration").Value);
                Assert.Equal<object>(0.25f, GPv3.GetParameterTuple("platformAmplitude").Value);
                Assert.Equal<object>("left", GPv3.GetParameterTuple("exerciseSide").Value);
                Assert.Equal<object>(false, GPv3.GetParameterTuple("showCenterOfPressure").Value);
            }
            finally
            {
                Communication.OnInitialization.RemoveListener(listener);
                // GPv3 keeps its values for the whole process, so fixed values are set back
                // afterwards.
                GPv3.SetParameter("sessionDuration", 120);
                GPv3.SetParameter("platformAmplitude", 0.5f);
                GPv3.SetParameter("exerciseSide", "both");
                GPv3.SetParameter("showCenterOfPressure", true);
            }
        }

        [Fact]
        public void UpdateResultsReachesThePatientManager()
        {
            Assert.True(SendUntil(() => Communication.UpdateResults("score", "completed"),
                () => Rig.PatientManagerSaid(line => line == "received result@update [{\"score\":0,\"completed\":false}]")));
        }

        /// <summary>
        /// Sends until it arrived: under Mono the socket.io client now and then drops its
        /// connection just after connecting and reconnects, and what was sent meanwhile is lost.
        /// </summary>
        private static bool SendUntil(Action send, Func<bool> fired)
        {
            // Up to three sends, each followed by up to 4 seconds of frames, so this gives up
            // after about 12 seconds.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                send();
                if (Rig.RunUntil(fired, 4))
                    return true;
            }
            return false;
        }

        private class Client : Communication
        {
            /// <summary>
            /// Reached through a subclass of Communication so that its socketClient can be read.
            /// </summary>
            public static bool Connected => socketClient != null && socketClient.Connected;
        }
    }
}
