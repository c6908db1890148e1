/*
 * Asset holding one application's identity: version, icon, module and app identifiers, display
 * name and data folder name. It can be created from the Solvira/ProjectData asset menu and is
 * reached through ProjectDataPointer.
 */
using UnityEngine;

namespace Solvira.Tools
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "ProjectData", menuName = "Solvira/ProjectData", order = 1)]
    public class ProjectData : ScriptableObject
    {
        public Vector3Int version;

        public Texture2D icon;

        public string ModuleID;

        [Header("Legal informations")]
        public string uniqueDeviceIdentifier;

        public string appID = null;

        [Header("Informations")]
        public string applicationName = "ProductName";


        public string SolviraDataPath = "SolviraData";
    }
}
