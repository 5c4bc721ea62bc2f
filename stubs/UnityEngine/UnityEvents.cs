// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners (no persistent, serialized listeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // The runtime listeners, in the order they were added.
        [NonSerialized] internal readonly List<Delegate> listeners = new List<Delegate>();

        internal void AddCall(Delegate call)
        {
            listeners.Add(call);
        }

        // Removes the listeners added from script.
        public void RemoveAllListeners() { listeners.Clear(); }

        // The listeners as they stand when Invoke starts: a listener that adds or removes
        // listeners changes the next Invoke, not this one.
        internal Delegate[] Snapshot() { return listeners.ToArray(); }
    }

    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction call) { AddCall(call); }

        public void Invoke()
        {
            foreach (var call in Snapshot()) ((UnityAction)call)();
        }
    }

    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var call in Snapshot()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
