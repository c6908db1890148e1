/*
 * Keeps machine-local paths in a lazily created singleton. On its first read, Singleton imports
 * the settings through FileLoader. If that fails, it builds defaults and, unlike DeviceSettings,
 * does not save them.
 */
using System;
using UnityEngine;
using Solvira.Utility;

namespace Solvira.PatientManager.Settings
{
    [Serializable]
    public class LocalSettings
    {
        #region Components
        [Serializable]
        public class Paths
        {
            /// <summary>
            /// Empty by default. ToString prints it next to FileLoader.SolviraDataFolder.
            /// </summary>
            public string solviraData = "";
        }
        #endregion

        #region Singleton

        [NonSerialized]
        static LocalSettings _singleton = null;

        public static LocalSettings Singleton
        {
            get
            {
                if (_singleton == null)
                {
                    // _singleton.ToString() runs right after a successful import, so the import
                    // must already have assigned the singleton.
                    if (FileLoader.ImportLocalSettings(true))
                        GameConsole.Log("[LocalSettings] Settings imported !", _singleton.ToString(), true);
                    else
                    {
                        _singleton = new LocalSettings();
                        Debug.LogWarning("[LocalSettings] Settings created from default !\n" + _singleton.ToString());
                    }
                }

                return _singleton;
            }
            // Assigning null makes the next read import again.
            set
            {
                _singleton = value;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// SolviraData directory path
        /// </summary>
        public Paths paths;


        #endregion


        public LocalSettings()
        {
            paths = new Paths();
        }

        public override string ToString()
        {
            return
                " - SolviraDataPath: \"" + paths.solviraData + "\" -> \"" + FileLoader.SolviraDataFolder + "\"";
        }
    }
}
