/*
 * Builds in code the objects and components that the device and UI scripts are wired to. The
 * Devices object and the canvas stay inactive while components are added and their fields set, and
 * are activated only at the end. Unity defers Awake and OnEnable for components on inactive
 * objects, so these scripts wake to a scene that is already filled in. The returned Scene keeps
 * the references that Program's commands and status line use. The analysis recorder sits on
 * Devices and is wired to the UI's analysis block and to the tracked head.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.MotionVR;
using Solvira.Device.Platform.Internal.MotionVRPlus;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.Device.Platform.Internal.UI;

namespace Example
{
    /// <summary>
    /// The host's part of the scene: the objects and components the scripts expect, made in code
    /// as the engine would load them. Objects are built inactive and woken once their fields are
    /// set, as a loaded scene is.
    /// </summary>
    public class Scene
    {
        public GameObject Devices;
        public DevicesActivation Activation;
        public Transform Tracked;
        public UIManager UI;
        public Button EmergencyButton;
        public StartButtonBlocker StartBlocker;
        public Text TranslatedText;
        /// <summary>
        /// Added to the Devices object, so the recorder wakes together with the devices.
        /// </summary>
        public AnalysisRecorder Recorder;

        public static Scene Build()
        {
            Scene scene = new Scene();

            // Devices and their managers
            scene.Devices = new GameObject("Devices");
            // Kept inactive until the end of Build, so no device component starts with its lists
            // and settings still unset.
            scene.Devices.SetActive(false);

            ForcePlateDevice_KFORCEPlates plates = scene.Devices.AddComponent<ForcePlateDevice_KFORCEPlates>();
            // Set while the object is inactive, before any Awake or OnEnable of the component has
            // run.
            plates._platformModelSettings = new ForcePlateDevice_Base.PlatformSetting
            {
                platformSize = new Vector2(0.3f, 0.5f),
                platformSpace = new Vector2(0.4f, 0f)
            };
            ForcePlateDevice_AMTI amti = scene.Devices.AddComponent<ForcePlateDevice_AMTI>();
            StaticVR_Manager staticVR = scene.Devices.AddComponent<StaticVR_Manager>();
            // In ForcePlateDevice's order: NONE, KFORCE_PLATES, MOTIONVR_PLATES, AMTI
            staticVR.forcePlateDevices = new List<ForcePlateDevice_Base> { null, plates, plates, amti };

            // One platform component fills all three list entries below, including the fallback.
            DynamicPlatformDevice_MotionVR platform = scene.Devices.AddComponent<DynamicPlatformDevice_MotionVR>();
            MotionVR_Manager motionVR = scene.Devices.AddComponent<MotionVR_Manager>();
            // In DynamicPlatformDevice's order: NONE (fallback), MOTIONVR, MOTIONVRPLUS
            motionVR.dynamicPlatformDevices = new List<DynamicPlatformDevice_Base> { platform, platform, platform };

            DynamicSurgeDevice_MotionVRPlus surge = scene.Devices.AddComponent<DynamicSurgeDevice_MotionVRPlus>();
            MotionVRPlus_Manager motionVRPlus = scene.Devices.AddComponent<MotionVRPlus_Manager>();
            motionVRPlus.surgeDevice = surge;

            scene.Activation = scene.Devices.AddComponent<DevicesActivation>();

            // The tracked object, moved by VR tracking
            GameObject trackingSpace = new GameObject("TrackingSpace");
            // The head and TrackingSpace are active from creation, so TransformToMotionMovements
            // wakes at once, while Devices is still inactive.
            GameObject head = new GameObject("Head");
            head.transform.SetParent(trackingSpace.transform);
            head.AddComponent<TransformToMotionMovements>();
            // Program's "pose" command writes this transform's local position and rotation, which
            // are relative to TrackingSpace.
            scene.Tracked = head.transform;

            // The UI
            GameObject canvas = new GameObject("Canvas");
            // Inactive for the same reason as Devices: UIManager's fields are all assigned before
            // it wakes.
            canvas.SetActive(false);
            GameObject mainPanel = UIObject("MainPanel", canvas);
            GameObject subPanel = UIObject("SubPanel", canvas);
            UIManager ui = canvas.AddComponent<UIManager>();
            ui.MainPanel = mainPanel;
            ui.SubPanel = subPanel;
            ui.StaticVRBlock = UIObject("StaticVRBlock", mainPanel);
            ui.MotionVRBlock = UIObject("MotionVRBlock", mainPanel);
            ui.MotionVRPlusBlock = UIObject("MotionVRPlusBlock", mainPanel);
            ui.AnalysisBlock = UIObject("AnalysisBlock", mainPanel);
            ui.SubPanel_StaticVRBlock = UIObject("SubPanel_StaticVRBlock", subPanel);
            ui.SubPanel_MotionVRBlock = UIObject("SubPanel_MotionVRBlock", subPanel);
            ui.SubPanel_AnalysisBlock = UIObject("SubPanel_AnalysisBlock", subPanel);
            // A direct child of the canvas. Program's "click openclose" invokes its listeners.
            ui.OpenCloseButton = UIObject("OpenCloseButton", canvas).AddComponent<Button>();
            // GetComponent finds the RectTransform because UIObject adds one to every object it
            // makes.
            ui.ButtonArrowImage = UIObject("ButtonArrowImage", ui.OpenCloseButton.gameObject).GetComponent<RectTransform>();
            scene.UI = ui;

            scene.EmergencyButton = UIObject("EmergencyButton", canvas).AddComponent<Button>();
            // The listener is added in code, so "click emergency" in Program calls
            // SetEmergencyStop.
            scene.EmergencyButton.onClick.AddListener(ui.SetEmergencyStop);

            GameObject startButton = UIObject("StartButton", canvas);
            startButton.AddComponent<Button>();
            startButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -200);
            startButton.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 40);
            GameObject blocker = UIObject("StartButtonBlocker", canvas);
            // A child of the blocker, found by Status under the path
            // "StartButtonBlocker/WaitingForPlatform".
            UIObject("WaitingForPlatform", blocker);
            scene.StartBlocker = blocker.AddComponent<StartButtonBlocker>();
            scene.StartBlocker.startButton = startButton;

            GameObject title = UIObject("Title", canvas);
            // Text is added before TranslateText on the same object, and both texts are set before
            // the canvas wakes.
            scene.TranslatedText = title.AddComponent<Text>();
            TranslateText translate = title.AddComponent<TranslateText>();
            translate.EnglishText = "Balance training";
            translate.FrenchText = "Entraînement à l'équilibre";

            scene.Recorder = scene.Devices.AddComponent<AnalysisRecorder>();
            scene.Recorder.analysisBlock = ui.AnalysisBlock;
            scene.Recorder.trackedCamera = scene.Tracked;

            // Devices wake before the canvas, so the device managers are enabled before the UI's
            // components.
            scene.Devices.SetActive(true);
            canvas.SetActive(true);
            return scene;
        }

        /// <summary>
        /// The RectTransform replaces the plain Transform before parenting, so every UI object has
        /// one. Each object is itself active, and whether it is active in the hierarchy follows the
        /// canvas.
        /// </summary>
        private static GameObject UIObject(string name, GameObject parent)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.AddComponent<RectTransform>();
            gameObject.transform.SetParent(parent.transform);
            return gameObject;
        }
    }
}
