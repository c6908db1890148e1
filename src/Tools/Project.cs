/*
 * Gives static access to the ProjectData asset through a ProjectDataPointer asset named
 * "ProjectDataPointer", loaded from Resources at startup. The pointer is reloaded whenever the
 * cached reference is null, so Get also works before the startup hook has run.
 */
using UnityEngine;

namespace Solvira.Tools
{
    [ExecuteInEditMode]
    public class Project
    {
        static ProjectDataPointer projectPointer;

        [RuntimeInitializeOnLoadMethod]
        static void LoadProject()
        {
            projectPointer = Resources.Load("ProjectDataPointer") as ProjectDataPointer;
        }

        static ref ProjectDataPointer GetProjectPointer()
        {
            if (projectPointer == null)
            {
                LoadProject();
            }
            return ref projectPointer;
        }

        public static ProjectData Get()
        {
            return GetProjectPointer().project;
        }
    }
}
