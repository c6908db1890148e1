using UnityEngine;

namespace Solvira
{
    /// <summary>
    /// The first instance to wake becomes Instance and stays; a later one reports itself as
    /// duplicated and destroys itself.
    /// </summary>
    public class PersistentSingleton<T> : MonoBehaviour where T : PersistentSingleton<T>
    {
        public static T Instance { get; private set; }

        public bool DuplicatedSingleton { get; private set; }

        protected virtual void Awake()
        {
            if (Instance != null && Instance != this)
            {
                DuplicatedSingleton = true;
                Debug.LogWarning("[" + typeof(T).Name + "] Duplicated singleton destroyed on " + gameObject.name);
                Destroy(this);
                return;
            }
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
