// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject, with the
// message calls Unity makes on scripts (Awake, OnEnable, OnDisable, Start and the frame messages
// that PlayerLoop sends).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour) behaviour.Disabling();
            if (this is MonoBehaviour script && script.awoken) script.Send("OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        [NonSerialized] internal bool awoken, enabledCalled, started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!owner.activeInHierarchy || !awoken) return;
                if (value) Enabling(); else Disabling();
            }
        }

        public bool isActiveAndEnabled { get { return !destroyed && m_Enabled && awoken && owner.activeInHierarchy; } }

        internal void WakeAndEnable()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (m_Enabled && !destroyed && owner.activeInHierarchy) Enabling();
        }

        void Enabling()
        {
            if (enabledCalled) return;
            enabledCalled = true;
            Send("OnEnable");
        }

        internal void Disabling()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            Send("OnDisable");
        }

        // Calls a message method (public or not, with no parameters) if this type declares one.
        internal object Send(string message)
        {
            var method = Messages.Find(GetType(), message);
            if (method == null) return null;
            try { return method.Invoke(this, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
            return null;
        }

        internal bool Has(string message) { return Messages.Find(GetType(), message) != null; }
    }

    // The message methods each script type declares, looked up once.
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.Name == name && method.GetParameters().Length == 0)
                    { found = method; break; }
                if (found != null) break;
            }
            cache[(type, name)] = found;
            return found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal void RunStart()
        {
            started = true;
            if (Send("Start") is IEnumerator routine) PlayerLoop.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Unity calls Awake and OnEnable on a new ScriptableObject, but this stub only
            // constructs it.
            var made = (T)Activator.CreateInstance(typeof(T), true);
            return made;
        }
    }
}
