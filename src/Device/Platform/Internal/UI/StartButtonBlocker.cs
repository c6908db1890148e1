/*
 * Keeps an overlay on the start button's rectangle. Every frame it shows the overlay's first child
 * and hides the start button until the MotionVR manager's usage and state allow starting.
 */
using UnityEngine;
using Solvira;
using Solvira.Device.Platform.Internal.StaticVR;

namespace Solvira.Device.Platform.Internal.UI
{
    public class StartButtonBlocker : MonoBehaviour
    {
        public GameObject startButton;

        private void Start()
        {
            if(startButton)
            {
                RectTransform thisRT = gameObject.GetComponent<RectTransform>();
                RectTransform startRT = startButton.GetComponent<RectTransform>();

                thisRT.anchorMin = startRT.anchorMin;
                thisRT.anchorMax = startRT.anchorMax;
                thisRT.anchoredPosition = startRT.anchoredPosition;
                thisRT.sizeDelta = startRT.sizeDelta;
            }
            // Running Update immediately means the first frame already shows the right button.
            Update();
        }

        private void Update()
        {
            // && binds before ||. Ignore always allows starting, Needed only once Running, and
            // Optionnal in any state but Initialization. Example: Disconnected allows Optionnal
            // but blocks Needed.
            bool canStart = (  MotionVR_Manager.Instance.usage == Usage.Ignore
                            || MotionVR_Manager.Instance.usage == Usage.Needed && MotionVR_Manager.GetState() == State.Running
                            || MotionVR_Manager.Instance.usage == Usage.Optionnal && MotionVR_Manager.GetState() != State.Initialization);
            // Expects at least one child, which is shown while starting is blocked.
            transform.GetChild(0).gameObject.SetActive(!canStart);
            if(startButton)
            {
                startButton.SetActive(canStart);
            }
        }
    }
}
