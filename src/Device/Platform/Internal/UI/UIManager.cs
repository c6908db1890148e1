/*
 * Runs the device side panel. A button slides the main panel in and out with a short coroutine.
 * Every frame, the StaticVR, MotionVR, MotionVR-plus and analysis blocks and both panels are shown
 * or hidden from each manager's usage, the configured device types and whether devices were found.
 * isOpened changes only when a slide ends, and _moving prevents overlapping slides.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Solvira;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.PatientManager.Settings;
using static Solvira.Device.Platform.Internal.StaticVR.ForcePlateDevice_Base;

namespace Solvira.Device.Platform.Internal.UI
{
    public class UIManager : MonoBehaviour
    {
        public GameObject MainPanel;
        public GameObject SubPanel;

        [SerializeField]
        public bool ShowMainPanel = true;
        [SerializeField]
        public bool ShowSubPanel = true;

        public GameObject StaticVRBlock;
        public GameObject MotionVRBlock;
        public GameObject MotionVRPlusBlock;
        public GameObject AnalysisBlock;
        public GameObject SubPanel_StaticVRBlock;
        public GameObject SubPanel_MotionVRBlock;
        public GameObject SubPanel_AnalysisBlock;
        
        [SerializeField]
        public Button OpenCloseButton;
        [SerializeField]
        public RectTransform ButtonArrowImage;
        private RectTransform mainPanelRectTransform;
        public bool isOpened = false;
        private Coroutine _moving = null;

        void Start()
        {
            CommonSettings.SetI2Language();

            // Replaces the click event outright, so any listeners set elsewhere are dropped and
            // only TriggerOpenClose runs.
            this.OpenCloseButton.onClick = new Button.ButtonClickedEvent();
            this.OpenCloseButton.onClick.AddListener(() => TriggerOpenClose());

            this.mainPanelRectTransform = this.MainPanel.GetComponent<RectTransform>();
            // Open is x 0 and closed is x 512, and the arrow turns 0 degrees when open and 180
            // when closed.
            this.mainPanelRectTransform.anchoredPosition = new Vector2(this.isOpened ? 0 : 512, 0);

            this.ButtonArrowImage.localEulerAngles = new Vector3(0, 0, this.isOpened ? 0 : 180);
            Update();
        }
        
        /// <summary>
        /// Clicks during a slide are ignored.
        /// </summary>
        private void TriggerOpenClose()
        {
            if (this._moving == null)
            {
                this._moving = this.StartCoroutine(this._TriggerOpenClose());
            }
        }

        /// <summary>
        /// The arrow turns to its target at once, then the panel moves over 0.2 s starting from the
        /// current isOpened side; for example, an open panel slides from 0 to 512. Time overshoots
        /// on the last frame, but Mathf.Lerp clamps, so the panel ends exactly on target.
        /// </summary>
        IEnumerator _TriggerOpenClose()
        {
            float time = 0;
            float duration = 0.2f;
            this.ButtonArrowImage.localEulerAngles = new Vector3(0, 0, !this.isOpened ? 0 : 180);
            while (time < duration)
            {
                time += Time.deltaTime;
                float percent = time / duration;
                if (this.isOpened)
                {
                    this.mainPanelRectTransform.anchoredPosition = new Vector2(Mathf.Lerp(0, 512, percent), 0);
                }
                else
                {
                    this.mainPanelRectTransform.anchoredPosition = new Vector2(Mathf.Lerp(512, 0, percent), 0);
                }
                yield return new WaitForEndOfFrame();
            }
            // Flipped only now, so the loop above read the pre-click state; clearing _moving
            // accepts clicks again.
            this.isOpened = !this.isOpened;
            this._moving = null;
        }

        void Update()
        {

            bool noForcePlate = DeviceSettings.GetForcePlateDevice() == Solvira.PatientManager.Settings.ForcePlateDevice.NONE;
            bool staticVREnabled = StaticVR_Manager.Instance.usage != Usage.Ignore;
            bool staticDeviceFound = StaticVR_Manager.IsFound();

            bool noDynamicPlatform = DeviceSettings.GetDynamicPlatformDevice() == Solvira.PatientManager.Settings.DynamicPlatformDevice.NONE;
            bool motionVREnabled = MotionVR_Manager.Instance.usage != Usage.Ignore;
            bool motionDeviceFound = MotionVR_Manager.IsFound();

            bool motionVRPlusEnabled = MotionVRPlus_Manager.Instance.usage != Usage.Ignore;

            bool staticSubPanel = staticVREnabled;
            bool staticBlock = !noForcePlate && staticVREnabled && staticDeviceFound;

            bool motionSubPanel = motionVREnabled;
            bool motionBlock = !noDynamicPlatform && motionVREnabled && motionDeviceFound;

            bool motionPlusPanel = motionVRPlusEnabled;

            // Analysis needs either device enabled and the StaticVR manager ready, even when only
            // MotionVR is enabled. Its sub block also needs a shown device block.
            bool analysisBlock = (staticVREnabled | motionVREnabled) && StaticVR_Manager.IsReady();
            bool analysisSubPanel = (staticBlock | motionBlock) && analysisBlock;

            if(StaticVRBlock)
            {
                StaticVRBlock.SetActive(staticSubPanel);
            }
            if(SubPanel_StaticVRBlock)
            {
                SubPanel_StaticVRBlock.SetActive(staticBlock);
            }
            if (MotionVRBlock)
            {
                MotionVRBlock.SetActive(motionSubPanel);
            }
            if (SubPanel_MotionVRBlock)
            {
                SubPanel_MotionVRBlock.SetActive(motionBlock);
            }
            if (MotionVRPlusBlock)
            {
                MotionVRPlusBlock.SetActive(motionPlusPanel);
            }
            if (AnalysisBlock)
            {
                AnalysisBlock.SetActive(analysisBlock);
            }
            if (SubPanel_AnalysisBlock)
            {
                SubPanel_AnalysisBlock.SetActive(analysisSubPanel);
            }

            // Each panel hides when nothing inside it would show. Unlike the blocks above, these
            // two are not null-checked and must be assigned.
            SubPanel.SetActive(ShowSubPanel && (staticBlock || motionBlock || analysisSubPanel));
            MainPanel.SetActive(ShowMainPanel && (staticSubPanel || motionSubPanel || analysisBlock));
        }

        public void SetEmergencyStop()
        {
            MotionVR_Manager.SetEmergencyStop();
        }
    }
}
