// Stand-in for Unity's uGUI (UnityEngine.UI): graphics and controls keep their values and fire their events
// when a value changes; nothing is drawn. The host clicks a Button or Toggle through OnPointerClick.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }
    public class RawImage : Graphic { public Texture texture { get; set; } }
    public class Text : Graphic { }

    public class Selectable : MonoBehaviour
    {
        Image imageValue;
        public bool interactable { get; set; } = true;
        public Image image { get => imageValue != null ? imageValue : GetComponent<Image>(); set => imageValue = value; }
        protected bool Clickable => isActiveAndEnabled && interactable;
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.currentSelectedGameObject = gameObject; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// The event data is not read, so any pointer button fires onClick here, unlike Unity's
        /// Button, which reacts only to the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (Clickable) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool isOnValue;
        public bool isOn { get => isOnValue; set { if (isOnValue == value) return; isOnValue = value; onValueChanged.Invoke(value); } }
        /// <summary>
        /// Here too, any pointer button flips the value, where Unity's Toggle reacts only to the
        /// left button and also honours a toggle group.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (Clickable) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        float min, max = 1, val;
        public float minValue { get => min; set { min = value; this.value = val; } }
        public float maxValue { get => max; set { max = value; this.value = val; } }
        public float value
        {
            get => val;
            set { var v = Math.Clamp(value, min, Math.Max(min, max)); if (v == val) return; val = v; onValueChanged.Invoke(v); }
        }
    }

    public class Scrollbar : Selectable { }
}
