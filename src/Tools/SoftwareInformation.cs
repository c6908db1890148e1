/*
 * Serializable pair of a version string and a module identifier.
 */
using UnityEngine;

namespace Solvira.Tools
{
    [System.Serializable]
    public class SoftwareInformation
    {
        public string version;
        public string moduleID;
    }
}
