// Stand-in for Unity's UnityEngine.Events: events keeping their listeners in a list (copied by Instantiate) and calling them in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase<TCall> where TCall : Delegate
    {
        protected List<TCall> calls = new List<TCall>();
        public void AddListener(TCall call) => calls.Add(call);
        public void RemoveListener(TCall call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}
