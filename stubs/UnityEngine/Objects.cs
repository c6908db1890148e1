// Stands in for the game engine's object model: Object, GameObject, components, Transform, assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool _destroyed;

        public string name
        {
            get { return this is Component component ? component.gameObject.name : _name; }
            set
            {
                if (this is Component component)
                {
                    component.gameObject.name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        /// <summary>
        /// Destroys at once: OnDestroy runs and the object compares equal to null from then on.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Callbacks run within this call, unlike Unity, which defers destruction until after
            // the current Update loop, so there the object still differs from null for the rest of
            // that frame.
            if (obj != null)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return (other == null || other is Object) && this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        internal override void DestroyNow()
        {
            // This also removes a Transform, which Unity refuses to destroy: it logs an error and
            // leaves the Transform in place.
            base.DestroyNow();
            _gameObject._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine._stopped = true;
        }

        internal void WakeUp()
        {
            if (this && !_awoken)
            {
                _awoken = true;
                PlayerLoop.Send(this, "Awake");
            }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (_awoken)
            {
                PlayerLoop.Send(this, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform { _gameObject = this };
            _components.Add(_transform);
            PlayerLoop.Register(this);
        }

        public Transform transform => _transform;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activation only sends Awake here; Unity also sends OnEnable and OnDisable, which
            // this stub never calls.
            _activeSelf = value;
            Wake();
        }

        /// <summary>
        /// Runs Awake before returning when the object is active in the hierarchy, else when it
        /// becomes so. A Transform subclass (RectTransform) replaces the current transform,
        /// keeping its pose, parent and children.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component._gameObject = this;
            if (component is Transform replacement)
            {
                _transform.MoveTo(replacement);
                _components[_components.IndexOf(_transform)] = replacement;
                _transform = replacement;
            }
            else
            {
                _components.Add(component);
            }
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.WakeUp();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// Awake for the behaviours here and below that have become active in the hierarchy.
        /// </summary>
        internal void Wake()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour behaviour in _components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.WakeUp();
            }
            foreach (Transform child in _transform._children.ToArray())
            {
                child.gameObject.Wake();
            }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Component component in _components.ToArray())
            {
                component.DestroyNow();
            }
            foreach (Transform child in _transform._children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            _transform._parent?._children.Remove(_transform);
            PlayerLoop.Unregister(this);
        }
    }

    /// <summary>
    /// Position and rotation, local and composed through the parents (no scale).
    /// </summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition; }
            set { localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value); }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// Keeps the world position and rotation, as the engine does by default.
        /// </summary>
        public void SetParent(Transform parent)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            position = worldPosition;
            rotation = worldRotation;
            gameObject.Wake();
        }

        internal void MoveTo(Transform replacement)
        {
            replacement.localPosition = localPosition;
            replacement.localRotation = localRotation;
            replacement._parent = _parent;
            if (_parent != null)
            {
                _parent._children[_parent._children.IndexOf(this)] = replacement;
            }
            foreach (Transform child in _children)
            {
                child._parent = replacement;
                replacement._children.Add(child);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            // Only the constructor runs, while Unity also sends Awake to a ScriptableObject it
            // creates.
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public class Texture2D : Object
    {
    }

    public sealed class WaitForEndOfFrame
    {
    }

    /// <summary>
    /// A running coroutine: a stack of iterators, the top one being the innermost yielded one.
    /// </summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _stopped;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>
        /// Runs up to the next yield; false once finished, stopped, failed or its owner is gone.
        /// </summary>
        internal bool Resume()
        {
            // An inactive owner silently ends the coroutine, even at its start; Unity logs an
            // error when a coroutine is started on an inactive object.
            if (_stopped || !_owner || !_owner.gameObject.activeInHierarchy)
            {
                return false;
            }
            try
            {
                while (_stack.Count > 0)
                {
                    IEnumerator top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                    }
                    else if (top.Current is IEnumerator nested)
                    {
                        _stack.Push(nested);
                    }
                    else
                    {
                        // Any other yielded value waits exactly one frame, including
                        // WaitForEndOfFrame and a Coroutine. Unity resumes after WaitForEndOfFrame
                        // later in the same frame, and it waits for a yielded Coroutine to finish.
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return false;
        }
    }
}
