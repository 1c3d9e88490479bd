// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements) events: created with settable fields by the
// host and sent with VisualElement.SendEvent; they bubble to the ancestors until StopPropagation.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
        internal bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        /// <summary>
        /// Events here run only on the target and then upward through its ancestors, whereas
        /// Unity's dispatcher first runs a trickle-down phase from the root to the target;
        /// RegisterCallback here takes no TrickleDown argument.
        /// </summary>
        internal virtual bool bubbles => true;
        internal virtual void Enter(VisualElement element) { }
    }

    // mousePosition is in panel coordinates; localMousePosition is set relative to each element it reaches.
    public abstract class MouseEventBase : EventBase
    {
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; } = 1;
        internal override void Enter(VisualElement element) => localMousePosition = mousePosition - element.worldBound.position;
    }
    public class MouseDownEvent : MouseEventBase { }
    public class MouseUpEvent : MouseEventBase { }
    public class MouseMoveEvent : MouseEventBase { }
    public class MouseEnterEvent : MouseEventBase { internal override bool bubbles => false; }
    public class MouseLeaveEvent : MouseEventBase { internal override bool bubbles => false; }

    public abstract class PointerEventBase : EventBase
    {
        public Vector2 position { get; set; }
        public Vector2 localPosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; } = 1;
        internal override void Enter(VisualElement element) => localPosition = position - element.worldBound.position;
    }
    public class PointerDownEvent : PointerEventBase { }
    public class PointerUpEvent : PointerEventBase { }
    public class PointerMoveEvent : PointerEventBase { }
    public class PointerLeaveEvent : PointerEventBase { internal override bool bubbles => false; }
    public class ClickEvent : PointerEventBase { }

    public class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }
}
