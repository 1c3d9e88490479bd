// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour):
// the host program plays the part of the engine; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public override string ToString() => name;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object obj ? this == obj : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj, float t = 0f) { if (!ReferenceEquals(obj, null)) Engine.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!ReferenceEquals(obj, null)) Engine.DestroyNow(obj); }
        /// <summary>
        /// This does nothing here. In Unity it keeps a root object alive through scene loads,
        /// whereas Engine.Quit here destroys every root object.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return (T)Cloner.CloneLoose(original);
            var map = new Dictionary<object, object>();
            var clone = Cloner.CloneTree(go, map);
            clone.transform.SetParent(parent, worldPositionStays);
            clone.name = go.name + "(Clone)";
            Cloner.Remap(map);
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// Only components are searched, so asking for GameObject finds none, unlike Unity. The
        /// sort argument is ignored and results follow the objects list order, while Unity sorts by
        /// instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Engine.objects.Where(g => !g.destroyed && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => g.components).OfType<T>().Where(c => !c.destroyed).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only calls new T(). Unity's CreateInstance also sends Awake and OnEnable, and those
        /// messages are not sent here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfValue = true;
        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag is set that is not defined
        /// in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.objects.Add(this);
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        internal GameObject(string name, Transform transformClone)
        {
            this.name = name;
            transform = transformClone;
            Engine.objects.Add(this);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (!before && activeInHierarchy) Engine.Activate(this);
            else if (before && !activeInHierarchy) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types.Where(t => GetComponent(t) == null)) AddComponent(t);
            if (transform != null && activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// The whole name is compared here, so a name containing '/' matches only an object named
        /// exactly that. Unity's GameObject.Find treats '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && t != transform && !t.gameObject.activeInHierarchy) return; // the object itself is always searched
                found.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var child in t.children.ToList()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (gameObject.activeInHierarchy && this is MonoBehaviour m && m.awoken) Engine.Send(m, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
        internal virtual void EngineTick() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>
        /// The routine is started and stepped even when the object is inactive. Unity refuses in
        /// that case, logs an error and returns null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Run(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.routine.stopped = true; }
        public void StopCoroutine(IEnumerator routine) => Engine.Stop(r => r.owner == this && r.root == routine);
        public void StopAllCoroutines() => Engine.Stop(r => r.owner == this);
        public void Invoke(string methodName, float time) => StartCoroutine(Engine.Delayed(this, methodName, time));
        /// <summary>
        /// Invoke runs as a coroutine here, so CancelInvoke stops every coroutine of this script
        /// and StopAllCoroutines also cancels pending Invoke calls. In Unity the two are kept
        /// apart.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform parentValue;
        Vector3 local;
        public virtual Vector3 localPosition { get => local; set => local = value; }
        /// <summary>
        /// World position here is just the sum of local positions up the parent chain. The rotation
        /// and localScale of parents play no part, while in Unity a parent's rotation and scale
        /// move its children.
        /// </summary>
        public Vector3 position { get => parent == null ? localPosition : parent.position + localPosition; set => localPosition = parent == null ? value : value - parent.position; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value); }
        /// <summary>
        /// worldPositionStays is ignored: localPosition is kept, so the world position shifts to
        /// follow the new parent. Unity keeps the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentValue) return;
            bool before = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            bool after = gameObject.activeInHierarchy;
            if (!before && after) Engine.Activate(gameObject);
            else if (before && !after) Engine.Deactivate(gameObject);
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { if (parent == null) return; parent.children.Remove(this); parent.children.Insert(Math.Clamp(i, 0, parent.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform t) { for (var p = this; p != null; p = p.parent) if (p == t) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    // Unity's layout: the rectangle follows the parent's through the anchors (fractions of the parent's rectangle),
    // sizeDelta (added to the anchors' span) and anchoredPosition (of the pivot from the anchors' point);
    // offsetMin/offsetMax are the same values seen from the corners. A root's rectangle is its sizeDelta.
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Scale(sizeDelta, pivot); }
        }
        public Rect rect
        {
            get
            {
                var size = (parent is RectTransform p ? Scale(p.rect.size, anchorMax - anchorMin) : Vector2.zero) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
        public override Vector3 localPosition
        {
            get => parent is RectTransform p ? AnchorPoint(p) + anchoredPosition : base.localPosition;
            set { if (parent is RectTransform p) anchoredPosition = (Vector2)value - AnchorPoint(p); else base.localPosition = value; }
        }
        Vector2 AnchorPoint(RectTransform p) { var r = p.rect; return r.min + Scale(r.size, anchorMin + Scale(anchorMax - anchorMin, pivot)); }
        static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public enum Axis { Horizontal, Vertical }
        /// <summary>
        /// sizeDelta is set to size outright, so the rect gets that size only when the anchors meet
        /// on that axis. Unity subtracts the parent's span between the anchors so that the rect
        /// always ends up that size.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public void GetWorldCorners(Vector3[] corners)
        {
            var p = position; var r = rect;
            corners[0] = new Vector3(p.x + r.xMin, p.y + r.yMin, 0); corners[1] = new Vector3(p.x + r.xMin, p.y + r.yMax, 0);
            corners[2] = new Vector3(p.x + r.xMax, p.y + r.yMax, 0); corners[3] = new Vector3(p.x + r.xMax, p.y + r.yMin, 0);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen point (origin bottom left) in the rectangle's local space (origin at its pivot).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true. The point is simply offset by
            // the summed position, with no scale. Unity projects through the camera and returns
            // false when the point does not reach the rectangle's plane.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }

    // Instantiate: copies a prefab's hierarchy and its components; references into the prefab point at the clones.
    internal static class Cloner
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static GameObject CloneTree(GameObject go, Dictionary<object, object> map)
        {
            var t = (Transform)memberwise.Invoke(go.transform, null);
            ResetTransform(t);
            var clone = new GameObject(go.name, t) { tag = go.tag, layer = go.layer };
            clone.activeSelfValue = go.activeSelfValue;
            t.gameObject = clone;
            map[go] = clone; map[go.transform] = t;
            clone.components.Add(t);
            foreach (var c in go.components.Where(c => c != go.transform && !c.destroyed))
            {
                // Every field is copied as it is, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the others at the
                // values its construction gives them.
                var cc = (Component)memberwise.Invoke(c, null);
                cc.gameObject = clone;
                if (cc is MonoBehaviour m) m.awoken = m.started = false;
                ResetTransform(cc);
                clone.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in go.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(t, false);
            return clone;
        }

        static void ResetTransform(Component c)
        {
            if (c is not Transform t) return;
            typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
            typeof(Transform).GetField("parentValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, null);
        }

        public static void Remap(Dictionary<object, object> map)
        {
            foreach (var clone in map.Values.OfType<Component>().Where(c => c is not Transform).ToList()) RemapFields(clone, map);
        }

        public static object CloneLoose(Object original)
        {
            var map = new Dictionary<object, object>();
            var clone = memberwise.Invoke(original, null);
            map[original] = clone;
            RemapFields(clone, map);
            return clone;
        }

        static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.IsInitOnly)
                        f.SetValue(target, Copy(f.GetValue(target), map));
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            switch (value)
            {
                case Object: return value;
                case Delegate d:
                    var parts = d.GetInvocationList().Select(p => p.Target != null && map.TryGetValue(p.Target, out var nt)
                        ? Delegate.CreateDelegate(p.GetType(), nt, p.Method) : p);
                    return Delegate.Combine(parts.ToArray());
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(Copy(item, map));
                    return copy;
                case Array array:
                    var a = (Array)array.Clone();
                    for (int i = 0; i < a.Length; i++) a.SetValue(Copy(a.GetValue(i), map), i);
                    return a;
            }
            var t = value.GetType();
            if (!t.IsClass || !t.IsSerializable || t == typeof(string)) return value;
            var clone = memberwise.Invoke(value, null);
            map[value] = clone;
            RemapFields(clone, map);
            return clone;
        }
    }
}
