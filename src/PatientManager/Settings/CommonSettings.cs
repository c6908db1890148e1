using System;
using UnityEngine;
using I2.Loc;
using Solvira.Utility;

namespace Solvira.PatientManager.Settings
{
    public enum UnitSystem { METRIC, IMPERIAL }

    public enum DateFormat { DMY, MDY, YMD }

    public enum Units
    {
        Length_mm, Length_cm, Length_m, Length_km,
        Time_ms, Time_s, Time_m, Time_h, Time_day,
        Speed_ms, Speed_kmh, Speed_angular,
        Mass_g, Mass_kg,
        Angle, Frequency, Percentage, Logmar, Decimal, Custom
    }

    /// <summary>
    /// The settings shared by every module: unit system, date format and language. The unit system
    /// and the date format are stored as lowercase strings and parsed into enums through
    /// EnumParser; the language is stored as its name.
    /// </summary>
    [Serializable]
    public class CommonSettings
    {
        #region Singleton

        [NonSerialized]
        static CommonSettings _singleton = null;

        /// <summary>
        /// Loaded lazily on first access, like LocalSettings.
        /// </summary>
        public static CommonSettings Singleton
        {
            get
            {
                if (_singleton == null)
                {
                    if (FileLoader.ImportCommonSettings(true))
                        GameConsole.Log("[CommonSettings] Settings imported !", _singleton.ToString(), true);
                    else
                    {
                        _singleton = new CommonSettings();
                        Debug.LogWarning("[CommonSettings] Settings created from default !\n" + _singleton.ToString());
                    }
                }

                return _singleton;
            }
            set
            {
                _singleton = value;
            }
        }

        #endregion

        #region Members

        public string unitSystem = "metric";

        public string dateFormat = "dmy";

        /// <summary>
        /// Language name as I2 Localization knows it, e.g. "English" or "French".
        /// </summary>
        public string language = "English";

        #endregion

        #region Getter

        public static UnitSystem GetUnitSystem() { return EnumParser.Parse<UnitSystem>(Singleton.unitSystem, UnitSystem.METRIC); }

        public static DateFormat GetDateFormat() { return EnumParser.Parse<DateFormat>(Singleton.dateFormat, DateFormat.DMY); }

        #endregion

        public static void SetI2Language()
        {
            LocalizationManager.CurrentLanguage = Singleton.language;
        }

        public override string ToString()
        {
            return
                " - UnitSystem: " + EnumParser.Parse<UnitSystem>(unitSystem, UnitSystem.METRIC).ToString() + "\n" +
                " - DateFormat: " + EnumParser.Parse<DateFormat>(dateFormat, DateFormat.DMY).ToString() + "\n" +
                " - Language: " + language;
        }
    }
}
