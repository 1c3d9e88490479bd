// Stand-in for the Unity engine's player loop: the host calls Engine.Step once a frame. Messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit), coroutines and their yield instructions, Destroy at the
// frame's end, and a SynchronizationContext so that `async void` handlers go on on the main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        static readonly List<Routine> running = new();
        static readonly List<(Object obj, float time)> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static MainContext context;
        static int mainThread;

        public static SynchronizationContext MainThreadContext => context;
        public static bool IsMainThread => Environment.CurrentManagedThreadId == mainThread;

        /// <summary>Makes the calling thread the engine's main thread.</summary>
        public static void Init()
        {
            mainThread = Environment.CurrentManagedThreadId;
            context ??= new MainContext();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            if (context == null) Init();
            Time.Advance(deltaTime);
            context.Drain();
            var behaviours = Live().ToList();
            foreach (var m in behaviours.Where(m => !m.started && m.awoken && m.isActiveAndEnabled))
            {
                m.started = true;
                if (Send(m, "Start") is IEnumerator e) Run(m, e);
            }
            foreach (var m in behaviours.Where(m => m.started && m.isActiveAndEnabled && !m.destroyed)) Send(m, "Update");
            foreach (var b in objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).OfType<Behaviour>().Where(b => b.enabled && !b.destroyed))
                Guard(b.EngineTick);
            foreach (var r in running.ToList()) r.Step();
            running.RemoveAll(r => r.done);
            foreach (var m in behaviours.Where(m => m.started && m.isActiveAndEnabled && !m.destroyed)) Send(m, "LateUpdate");
            context.Drain();
            foreach (var d in doomed.Where(d => d.time <= Time.time).ToList()) { doomed.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Ends the program's run: OnApplicationQuit to every script, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var m in Live().ToList()) Send(m, "OnApplicationQuit");
            foreach (var g in objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(g);
            PlayerPrefs.Save();
            objects.Clear(); running.Clear(); doomed.Clear(); // the next scene starts from nothing
            Application.quitRequested = false;
        }

        /// <summary>Makes a built object a prefab asset: out of the scene (never updated or found), only Instantiate copies it.</summary>
        public static void MakeAsset(GameObject prefab)
        {
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true)) objects.Remove(t.gameObject);
        }

        static IEnumerable<MonoBehaviour> Live() =>
            objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>().Where(m => !m.destroyed);

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static object Send(MonoBehaviour m, string message)
        {
            var key = (m.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = m.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[key] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(m, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awaken(Component c)
        {
            if (c is not MonoBehaviour m || m.awoken) return;
            m.awoken = true;
            Send(m, "Awake");
            if (m.enabled && m.gameObject.activeInHierarchy && !m.destroyed) Send(m, "OnEnable");
        }

        static IEnumerable<Component> Tree(GameObject g) =>
            g.components.ToList().Concat(g.transform.children.ToList().Where(c => c.gameObject.activeSelf).SelectMany(c => Tree(c.gameObject)));

        internal static void Activate(GameObject g)
        {
            foreach (var c in Tree(g).OfType<MonoBehaviour>().Where(c => !c.destroyed))
                if (!c.awoken) Awaken(c);
                else if (c.enabled) Send(c, "OnEnable");
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (var c in Tree(g).OfType<MonoBehaviour>().Where(c => c.awoken && c.enabled && !c.destroyed))
            {
                Stop(r => r.owner == c);
                Send(c, "OnDisable");
            }
        }

        internal static void DestroyLater(Object obj, float t) => doomed.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToList()) DestroyNow(c);
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour m)
                {
                    Stop(r => r.owner == m);
                    if (m.awoken && m.isActiveAndEnabled) Send(m, "OnDisable");
                    if (m.awoken) Send(m, "OnDestroy");
                }
                if (c is not Transform) c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        internal static Coroutine Run(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine(owner, routine);
            running.Add(r);
            r.Step();
            return r.handle;
        }

        internal static void Stop(Func<Routine, bool> which)
        {
            foreach (var r in running.Where(which)) r.stopped = true;
        }

        internal static IEnumerator Delayed(MonoBehaviour m, string method, float time)
        {
            yield return new WaitForSeconds(time);
            Send(m, method);
        }

        internal sealed class Routine
        {
            public readonly MonoBehaviour owner;
            public readonly IEnumerator root;
            public readonly Coroutine handle;
            readonly Stack<IEnumerator> stack = new();
            object waiting;
            float until;
            public bool stopped;
            bool finished;
            public bool done => stopped || finished;

            public Routine(MonoBehaviour owner, IEnumerator root)
            {
                this.owner = owner; this.root = root;
                handle = new Coroutine(this);
                stack.Push(root);
            }

            /// <summary>
            /// A yielded WaitForEndOfFrame falls to the last case, so it resumes at the next
            /// frame's coroutine step just like null. Unity resumes it at the end of the same
            /// frame. A yielded Task is waited on here until it completes, while Unity treats a
            /// Task like any other object and resumes after one frame.
            /// </summary>
            bool Waiting() => waiting switch
            {
                WaitForSeconds => Time.time < until,
                Coroutine c => !c.routine.done,
                CustomYieldInstruction y => y.keepWaiting,
                AsyncOperation op => !op.isDone,
                System.Threading.Tasks.Task t => !t.IsCompleted,
                _ => false,
            };

            public void Step()
            {
                if (done || Waiting()) return;
                waiting = null;
                while (stack.Count > 0 && !stopped)
                {
                    bool more;
                    try { more = stack.Peek().MoveNext(); }
                    catch (Exception e) { Debug.LogException(e); finished = true; return; }
                    if (!more) { stack.Pop(); continue; }
                    var y = stack.Peek().Current;
                    if (y is IEnumerator nested && y is not CustomYieldInstruction) { stack.Push(nested); continue; }
                    waiting = y;
                    if (y is WaitForSeconds w) until = Time.time + w.seconds;
                    return;
                }
                finished = true;
            }
        }

        sealed class MainContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Drain()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item)) Guard(() => item.Item1(item.Item2));
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Engine.Routine routine;
        internal Coroutine(Engine.Routine routine) => this.routine = routine;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; }
        public virtual float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        protected void RaiseCompleted() => completed?.Invoke(this);
    }
}
