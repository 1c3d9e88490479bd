// Stand-in for Unity's UnityEngine.EventSystems: the event system (current, selection, a raycast over the UI rectangles),
// pointer event data, the pointer handler interfaces and EventTrigger. The host delivers pointer events by calling the handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static EventSystem currentValue;
        public static EventSystem current
        {
            // With none set, the first EventSystem found becomes current on first read, while in
            // Unity current is set when an EventSystem is enabled.
            get => currentValue != null ? currentValue : (currentValue = FindFirstObjectByType<EventSystem>());
            set => currentValue = value;
        }
        public GameObject currentSelectedGameObject { get; internal set; }

        // Every shown Graphic whose rectangle holds the pointer's position, the last created first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var c = new Vector3[4];
            var p = eventData.position;
            foreach (var g in FindObjectsByType<Graphic>(FindObjectsSortMode.None).Reverse())
            {
                if (!g.isActiveAndEnabled || g.rectTransform == null || g.GetComponentInParent<Canvas>() is Canvas canvas && !canvas.enabled) continue;
                g.rectTransform.GetWorldCorners(c);
                if (p.x >= c[0].x && p.x <= c[2].x && p.y >= c[0].y && p.y <= c[2].y) raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system is ignored here, unlike Unity's BaseEventData, which keeps it for
        /// currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public enum EventTriggerType { PointerClick, Drag, BeginDrag, EndDrag }

    // Calls the callbacks of its entries whose eventID matches the pointer event it receives.
    public class EventTrigger : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable] public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }

        public List<Entry> triggers = new List<Entry>();

        void Fire(EventTriggerType id, BaseEventData data) { foreach (var e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(data); }
        public void OnPointerClick(PointerEventData eventData) => Fire(EventTriggerType.PointerClick, eventData);
        public void OnBeginDrag(PointerEventData eventData) => Fire(EventTriggerType.BeginDrag, eventData);
        public void OnDrag(PointerEventData eventData) => Fire(EventTriggerType.Drag, eventData);
        public void OnEndDrag(PointerEventData eventData) => Fire(EventTriggerType.EndDrag, eventData);
    }
}
