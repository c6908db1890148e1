/*
 * Holds the room's device choices, force-plate baselines, room values and research values in one
 * lazily created singleton. On its first read, Singleton imports the settings through FileLoader,
 * or builds and saves defaults. It then loads the KFORCE baselines from a separate tare file, or
 * writes the current ones if that file is missing. Static getters parse the stored lowercase
 * device names into enums. The detection methods fill in a platform or plate only when none, or a
 * related system, is set. Every setter saves through FileLoader, and the baseline setters also
 * rewrite the tare file.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using UnityEngine;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.Utility;

namespace Solvira.PatientManager.Settings
{
    [Serializable]
    public class DeviceSettings
    {
        /// <summary>
        /// The baselines live both in the main settings and in this tare file, and on load the tare
        /// file's copy wins.
        /// </summary>
        private static string tareFilePath = "C:/Solvira/Settings/tare.config";
        #region Components

        [Serializable]
        public class Devices
        {
            [SerializeField]
            [JsonRequired]
            [JsonProperty]
            public string steeringWheel = "thrustmaster_t150";

            [SerializeField]
            [JsonRequired]
            [JsonProperty]
            public string forcePlate = "kforce_plates";

            [SerializeField]
            [JsonRequired]
            [JsonProperty]
            public string dynamicPlatform = "motionvr";


            /// <summary>
            /// Each getter parses the stored name with EnumParser, passing the field's default
            /// device as the fallback argument.
            /// </summary>
            public SteeringWheelDevice GetSteeringWheelDevice() { return EnumParser.Parse<SteeringWheelDevice>(this.steeringWheel, SteeringWheelDevice.THRUSTMASTER_T150); }
            public ForcePlateDevice GetForcePlateDevice() { return EnumParser.Parse<ForcePlateDevice>(this.forcePlate, ForcePlateDevice.KFORCE_PLATES); }
            public DynamicPlatformDevice GetDynamicPlatformDevice() { return EnumParser.Parse<DynamicPlatformDevice>(this.dynamicPlatform, DynamicPlatformDevice.MOTIONVR); }
        }

        [Serializable]
        public class KFORCESettings
        {
            public TickInformation leftBaseline = new TickInformation();
            public TickInformation rightBaseline = new TickInformation();

            public KFORCESettings()
            {
                leftBaseline = new TickInformation();
                rightBaseline = new TickInformation();
            }
        }

        [Serializable]
        public class Room
        {
            public float ceilingHeight = -1;
        }

        [Serializable]
        public class Research
        {
            public string researchImpulsionDevice = "";
        }

        #endregion

        #region Singleton

        [NonSerialized]
        static DeviceSettings _singleton = null;

        public static DeviceSettings Singleton
        {
            get
            {
                if (_singleton == null)
                {
                    // _singleton.ToString() runs right after a successful import, so the import
                    // must already have assigned the singleton.
                    if (FileLoader.ImportDeviceSettings(true))
                        GameConsole.Log("[DeviceSettings] Settings imported !", _singleton.ToString(), true);
                    else
                    {
                        _singleton = new DeviceSettings();
                        Debug.LogWarning("[DeviceSettings] Settings created from default !\n" + _singleton.ToString());
                        FileLoader.SaveDeviceSettings();
                    }

                    // File errors here are logged and swallowed, and the singleton is still
                    // returned with whatever KFORCE it already held.
                    try
                    {
                        if (File.Exists(tareFilePath))
                        {

                            // The tare file replaces KFORCE as a whole, overriding the imported
                            // baselines.
                            _singleton.KFORCE = JsonUtility.FromJson<KFORCESettings>(File.ReadAllText(tareFilePath));
                        }
                        else
                        {
                            // A missing tare file is created from the current baselines. If its
                            // directory is missing, the write throws and the catch below logs it.
                            File.WriteAllText(tareFilePath, JsonUtility.ToJson(_singleton.KFORCE));

                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }

                return _singleton;
            }
            // Assigning a value skips the tare-file load. Assigning null makes the next read
            // import everything again.
            set
            {
                _singleton = value;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// All the devices used in this room
        /// </summary>
        public Devices devices;
        /// <summary>
        /// All the parameters linked with the kforce
        /// </summary>
        public KFORCESettings KFORCE;
        /// <summary>
        /// All the parameters linked with the room
        /// </summary>
        public Room room;
        /// <summary>
        /// Particular component for research applications
        /// </summary>
        public Research research;

        #endregion

        public DeviceSettings()
        {
            devices = new Devices();

            KFORCE = new KFORCESettings();
            room = new Room();
            research = new Research();
        }

        #region Getter

        /// <summary>
        /// The fallbacks apply only when the singleton or devices is null. The steering wheel falls
        /// back to the T150, but the plate and platform getters fall back to NONE.
        /// </summary>
        public static SteeringWheelDevice GetSteeringWheelDevice() { return (Singleton?.devices?.GetSteeringWheelDevice()).GetValueOrDefault(SteeringWheelDevice.THRUSTMASTER_T150); }

        public static ForcePlateDevice GetForcePlateDevice() { return (Singleton?.devices?.GetForcePlateDevice()).GetValueOrDefault(ForcePlateDevice.NONE); }

        public static DynamicPlatformDevice GetDynamicPlatformDevice() { return (Singleton?.devices?.GetDynamicPlatformDevice()).GetValueOrDefault(DynamicPlatformDevice.NONE); }

        #endregion

        #region Setter

        public static void SetLeftBaseLine(TickInformation baseLine)
        {
            // A null baseline is ignored and nothing is saved.
            if (baseLine == null) return;

            if (Singleton.KFORCE == null)
                Singleton.KFORCE = new KFORCESettings();

            Singleton.KFORCE.leftBaseline = baseLine;
            // Both files are written so that the tare file's override on the next load matches the
            // saved settings.
            FileLoader.SaveDeviceSettings();
            File.WriteAllText(tareFilePath, JsonUtility.ToJson(Singleton.KFORCE));
        }

        public static void SetRightBaseLine(TickInformation baseLine)
        {
            if (baseLine == null) return;

            if (Singleton.KFORCE == null)
                Singleton.KFORCE = new KFORCESettings();

            Singleton.KFORCE.rightBaseline = baseLine;
            FileLoader.SaveDeviceSettings();
            File.WriteAllText(tareFilePath, JsonUtility.ToJson(Singleton.KFORCE));

        }

        public static void StaticVRDetected()
        {
            // An existing plate choice is kept. The new name is stored as the lowercase enum name,
            // the same form as the defaults.
            if (GetForcePlateDevice() == ForcePlateDevice.NONE)
                Singleton.devices.forcePlate = ForcePlateDevice.KFORCE_PLATES.ToString().ToLowerInvariant();

            FileLoader.SaveDeviceSettings();
        }

        public static void MotionVRDetected()
        {
            // NONE or MOTIONSYSTEM is replaced, but MOTIONVRPLUS is kept.
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONSYSTEM)
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONVR.ToString().ToLowerInvariant();

            if (GetForcePlateDevice() == ForcePlateDevice.NONE)
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();


            FileLoader.SaveDeviceSettings();
        }

        public static void MotionVRPlusDetected()
        {
            // NONE or MOTIONSYSTEM is replaced, but MOTIONVR is kept.
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONSYSTEM)
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONVRPLUS.ToString().ToLowerInvariant();

            if (GetForcePlateDevice() == ForcePlateDevice.NONE)
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();

            FileLoader.SaveDeviceSettings();
        }

        public static void MotionSystemDetected()
        {
            // NONE or MOTIONVRPLUS is replaced, but MOTIONVR is kept.
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONVRPLUS)
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONSYSTEM.ToString().ToLowerInvariant();

            if (GetForcePlateDevice() == ForcePlateDevice.NONE)
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();

            FileLoader.SaveDeviceSettings();
        }

        #endregion

        public override string ToString()
        {
            // Shows the parsed enums rather than the raw stored strings.
            return
                " - SteeringWheelDevice: " + devices.GetSteeringWheelDevice().ToString() + "\n" +
                " - ForcePlateDevice: " + devices.GetForcePlateDevice().ToString() + "\n" +
                " - DynamicPlatformDevice: " + devices.GetDynamicPlatformDevice().ToString();
        }
    }
}
