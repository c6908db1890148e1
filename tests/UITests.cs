/*
 * Checks the example scene's UI as the device managers change state. With all three devices
 * enabled and the language set to French, the managers must leave `Disabled` once frames run, the
 * translated title must show, and the StaticVR block must appear only after the plates are found.
 * The start button must stay hidden while the platform initializes, and the side panel must slide
 * between its closed and open positions. A second test shows that a platform marked as needed but
 * not running keeps the start held back. Settings changed here are restored in `finally` blocks.
 */
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.PatientManager.Settings;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class UITests
    {
        [Fact]
        public void DevicesLeaveDisabledAndTheUIFollowsThem()
        {
            Rig.SerialLink();
            CommonSettings.Singleton.language = "French";
            Example.Scene scene = Rig.StartScene(staticVR: true, motionVR: true, motionVRPlus: true);
            try
            {
                // Before the first frame the managers are still disabled; a single frame is enough
                // for StaticVR and MotionVR to leave that state.
                Assert.Equal(State.Disabled, MotionVR_Manager.GetState());
                PlayerLoop.Frame(Rig.FRAME);
                Assert.NotEqual(State.Disabled, StaticVR_Manager.GetState());
                Assert.NotEqual(State.Disabled, MotionVR_Manager.GetState());
                // MotionVRPlus is given up to a second to leave `Disabled`, since one frame was
                // not required for it.
                Assert.True(Rig.RunUntil(() => MotionVRPlus_Manager.GetState() != State.Disabled, 1));
                Assert.Equal("Entraînement à l'équilibre", scene.TranslatedText.text);
                // The StaticVR block stays hidden until the plates are found.
                Assert.False(scene.UI.SubPanel_StaticVRBlock.activeSelf);

                // The plates found: their block shows; the platform initializing: the start waits.
                Assert.True(Rig.RunUntil(() => scene.UI.SubPanel_StaticVRBlock.activeSelf && scene.UI.AnalysisBlock.activeSelf
                    && MotionVR_Manager.GetState() == State.Initialization, 10));
                Assert.True(StaticVR_Manager.IsReady());
                // While the platform initializes, the start button is hidden and the blocker's
                // first child is shown instead.
                Assert.False(scene.StartBlocker.startButton.activeSelf);
                Assert.True(scene.StartBlocker.transform.GetChild(0).gameObject.activeSelf);
                Assert.True(Rig.RunUntil(() => scene.StartBlocker.startButton.activeSelf, 10));
                // The start button appears once MotionVR reaches `Running`.
                Assert.Equal(State.Running, MotionVR_Manager.GetState());

                // The panel slides in over a few frames, then out again.
                RectTransform panel = scene.UI.MainPanel.GetComponent<RectTransform>();
                // The closed panel sits at x = 512; after two frames of sliding it lies strictly
                // between 512 and 0, and open it sits at 0.
                Assert.Equal(512, panel.anchoredPosition.x);
                scene.UI.OpenCloseButton.onClick.Invoke();
                PlayerLoop.Frame(Rig.FRAME);
                PlayerLoop.Frame(Rig.FRAME);
                Assert.InRange(panel.anchoredPosition.x, 1, 511);
                Assert.True(Rig.RunUntil(() => scene.UI.isOpened, 1));
                Assert.Equal(0, panel.anchoredPosition.x);
                scene.UI.OpenCloseButton.onClick.Invoke();
                Assert.True(Rig.RunUntil(() => !scene.UI.isOpened, 1));
                // Closing slides the panel back to its starting x = 512.
                Assert.Equal(512, panel.anchoredPosition.x);
            }
            finally
            {
                CommonSettings.Singleton.language = "English";
                Assert.True(Rig.Quit());
            }
        }

        [Fact]
        public void ANeededPlatformThatDoesNotRunHoldsTheStartBack()
        {
            Example.Scene scene = Rig.StartScene(staticVR: false, motionVR: false, motionVRPlus: false);
            try
            {
                Rig.RunFor(0.2);
                // MotionVR is needed yet disabled, so nothing will ever lift the blocker.
                Assert.Equal(Usage.Needed, MotionVR_Manager.Instance.usage);
                Assert.Equal(State.Disabled, MotionVR_Manager.GetState());
                Assert.False(scene.StartBlocker.startButton.activeSelf);
                Assert.True(scene.StartBlocker.transform.GetChild(0).gameObject.activeSelf);
            }
            finally
            {
                Assert.True(Rig.Quit());
            }
        }
    }
}
