/*
 * Asset that only references the ProjectData that Project.Get returns.
 */
using UnityEngine;

namespace Solvira.Tools
{
    [System.Serializable]
    public class ProjectDataPointer : ScriptableObject
    {
        [Header("Project Data pointer")]
        [SerializeField]
        public ProjectData project;
    }
}
