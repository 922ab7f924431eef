// Stand-in for UnityEngine.UI (Graphic, Image, Text, Selectable, Button, Slider, ScrollRect, LayoutGroup)
// and UnityEngine.Events (UnityEvent), written from what the mod calls.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        // A listener added or removed while invoking takes effect on the next Invoke.
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        internal override bool RequiresRectTransform => true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        internal override bool RequiresRectTransform => true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;

        // Held within the slider's limits.
        public float value
        {
            get => Mathf.Clamp(current, minValue, maxValue);
            set => current = Mathf.Clamp(value, minValue, maxValue);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        internal override bool RequiresRectTransform => true;
    }

    public class LayoutGroup : MonoBehaviour
    {
        internal override bool RequiresRectTransform => true;
    }
}
