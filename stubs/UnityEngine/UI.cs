// Stands in for the game engine's UnityEvent and its UI components (Button, Text).
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private UnityAction _calls;

        public void AddListener(UnityAction call)
        {
            _calls += call;
        }

        public void RemoveListener(UnityAction call)
        {
            _calls -= call;
        }

        public void Invoke()
        {
            _calls?.Invoke();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        // Nothing adds a listener to one here, so an Invoke has none to call.
        public void Invoke(T0 arg0)
        {
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
