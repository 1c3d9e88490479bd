// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree, queries, class lists,
// callbacks with bubbling, focus, mouse capture and a plain layout taken from the left/top/width/height styles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class FocusController { public VisualElement focusedElement { get; internal set; } }

    public interface IResolvedStyle { float width { get; } float height { get; } }
    public interface ITransform { Quaternion rotation { get; set; } }

    public class VisualElement : IResolvedStyle, ITransform
    {
        readonly List<VisualElement> children = new();
        readonly List<(Type type, Delegate key, Action<EventBase> call)> callbacks = new();
        readonly HashSet<string> classes = new();
        FocusController focus;
        Quaternion rotation = Quaternion.identity;
        internal bool enabledSelf = true, canFocus;

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this;
        public ITransform transform => this;
        public VisualElement parent { get; private set; }
        public int childCount => children.Count;
        public IEnumerable<VisualElement> Children() => children;
        public VisualElement ElementAt(int index) => children[index];

        /// <summary>
        /// The controller is created on the topmost ancestor, so a detached subtree gets its own,
        /// whereas in Unity it belongs to the panel.
        /// </summary>
        public FocusController focusController { get { var top = Top(); return top.focus ??= new FocusController(); } }
        /// <summary>
        /// Any element takes focus here, even one with canFocus false, whereas Unity's Focus only
        /// succeeds for an element that can grab focus.
        /// </summary>
        public void Focus() => focusController.focusedElement = this;

        VisualElement Top() { var top = this; while (top.parent != null) top = top.parent; return top; }

        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Insert(Math.Min(index, children.Count), child);
        }
        public void Remove(VisualElement child)
        {
            if (child?.parent != this) throw new ArgumentException("not a child of this element");
            children.Remove(child);
            child.parent = null;
        }
        public void RemoveFromHierarchy() => parent?.Remove(this);
        public void Clear() { foreach (var c in children) c.parent = null; children.Clear(); }
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent) if (e == this) return true;
            return false;
        }

        public void AddToClassList(string className) => classes.Add(className);
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);
        public void SetEnabled(bool value) => enabledSelf = value;

        // Query: this element and its descendants, depth first, matching type, name and class.
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Find<T>(name, className).FirstOrDefault();
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new(Find<T>(name, className));
        IEnumerable<T> Find<T>(string name, string className) where T : VisualElement =>
            Descendants().OfType<T>().Where(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className)));
        IEnumerable<VisualElement> Descendants() => children.SelectMany(c => c.Descendants()).Prepend(this);

        // Layout: left/top/width/height styles in px or % of the parent; unset width/height fill the parent,
        // the panel (root) is the screen.
        public Rect layout
        {
            get
            {
                // Each read recomputes from the parent chain with no flex pass, so siblings
                // without left or top all sit at the parent's origin. Example: parent 800 wide,
                // width 50% gives 400, min-width 500px raises it to 500.
                var p = parent?.layout ?? new Rect(0, 0, Screen.width, Screen.height);
                float w = Math.Max(Px(style.width, p.width, p.width), Px(style.minWidth, p.width, 0));
                float h = Math.Max(Px(style.height, p.height, p.height), Px(style.minHeight, p.height, 0));
                return new Rect(Px(style.left, p.width, 0), Px(style.top, p.height, 0), w, h);
            }
        }
        public Rect worldBound
        {
            get
            {
                var r = layout;
                if (parent != null) { var p = parent.worldBound; r.x += p.x; r.y += p.y; }
                return r;
            }
        }
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        static float Px(StyleLength s, float parentSize, float unset) =>
            !s.isSet ? unset : s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;
        float IResolvedStyle.width => layout.width;
        float IResolvedStyle.height => layout.height;
        Quaternion ITransform.rotation { get => rotation; set => rotation = value; }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (!callbacks.Any(c => c.key.Equals(callback))) callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e)));
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase =>
            callbacks.RemoveAll(c => c.type == typeof(TEventType) && c.key.Equals(callback));

        // Sends an event to this element (the target) and then up through its ancestors until stopped.
        // Mouse and pointer events go to the element holding the mouse capture, skip disabled elements,
        // and a press focuses the nearest focusable element. An event sent while another is dispatched
        // waits in a queue until that one ends, as Unity's dispatcher does.
        [ThreadStatic] static Queue<(VisualElement target, EventBase e)> queued;
        [ThreadStatic] static bool dispatching;
        /// <summary>
        /// Events are dispatched even to an element that has no panel, where Unity would not
        /// deliver them.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            (queued ??= new()).Enqueue((this, e));
            if (dispatching) return;
            dispatching = true;
            try { while (queued.TryDequeue(out var next)) next.target.Dispatch(next.e); }
            finally { dispatching = false; }
        }

        void Dispatch(EventBase e)
        {
            bool mouse = e is MouseEventBase or PointerEventBase;
            var cap = MouseCaptureController.capturedElement;
            if (mouse && cap != null && !cap.Contains(this))
            {
                if (cap.Top() == Top()) { cap.Dispatch(e); return; }
                MouseCaptureController.ReleaseMouse(cap); // the capturing element has left the tree
            }
            if (mouse) for (var a = this; a != null; a = a.parent) if (!a.enabledSelf) return;
            e.target ??= this;
            for (var ve = this; ve != null && !e.isPropagationStopped; ve = e.bubbles ? ve.parent : null)
            {
                e.currentTarget = ve;
                e.Enter(ve);
                foreach (var c in ve.callbacks.Where(c => c.type == e.GetType()).ToList())
                {
                    try { c.call(e); } catch (Exception x) { Debug.LogException(x); }
                }
            }
            e.currentTarget = null;
            if (e is MouseDownEvent or PointerDownEvent)
                for (var f = this; f != null; f = f.parent) if (f.canFocus) { f.Focus(); break; }
        }

        public void CaptureMouse() => MouseCaptureController.CaptureMouse(this);
        public void ReleaseMouse() => MouseCaptureController.ReleaseMouse(this);
    }

    public static class MouseCaptureController
    {
        public static VisualElement capturedElement { get; private set; }
        public static void CaptureMouse(VisualElement element) => capturedElement = element;
        public static void ReleaseMouse(VisualElement element) { if (capturedElement == element) capturedElement = null; }
    }

    public class UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> items;
        internal UQueryBuilder(IEnumerable<T> items) => this.items = items;
        public List<T> ToList() => items.ToList();
    }
}
