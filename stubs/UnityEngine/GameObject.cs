// Stand-in for Unity's UnityEngine.GameObject: components, activation (with the Awake/OnEnable
// and OnDisable calls Unity makes), tags, layers and the live-object registry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3 }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order.
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        Transform transformField;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            Init(name, Array.IndexOf(components, typeof(RectTransform)) >= 0);
            foreach (var type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        GameObject(string name, bool rect) { Init(name, rect); }

        void Init(string label, bool rect)
        {
            objectName = label ?? "";
            transformField = rect ? new RectTransform() : new Transform();
            transformField.owner = this;
            components.Add(transformField);
            All.Add(this);
        }

        internal static GameObject CreateDormant(string name, bool rect) { return new GameObject(name, rect); }

        public Transform transform { get { return transformField; } }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, whose setter throws for a
        /// tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeSelfField; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transformField; t != null; t = t.parentTransform)
                    if (!t.owner.activeSelfField) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || value == activeSelfField) return;
            bool wasActive = activeInHierarchy;
            if (!value && wasActive) Deactivate();
            activeSelfField = value;
            if (value && activeInHierarchy) Activate();
        }

        // Awake (once) then OnEnable for every behaviour in the subtree now active, depth first.
        internal void Activate()
        {
            foreach (var component in components.ToArray())
            {
                if (component.destroyed || !activeInHierarchy) continue;
                if (component is Behaviour behaviour) behaviour.WakeAndEnable();
            }
            foreach (var child in transformField.children.ToArray())
                if (child.owner.activeSelfField) child.owner.Activate();
        }

        internal void Deactivate()
        {
            foreach (var child in transformField.children.ToArray())
                if (child.owner.activeSelfField) child.owner.Deactivate();
            foreach (var component in components.ToArray())
                if (component is Behaviour behaviour) behaviour.Disabling();
            PlayerLoop.StopCoroutines(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal Component AddComponent(Type type)
        {
            var component = AttachDormant(type);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.WakeAndEnable();
            return component;
        }

        // Adds the component (and the ones it requires) without any lifecycle call.
        internal Component AttachDormant(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && GetComponentOfType(needed) == null) AttachDormant(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            return component;
        }

        internal Component GetComponentOfType(Type type)
        {
            foreach (var component in components)
                if (!component.destroyed && type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponentOfType(typeof(T)); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, typeof(T), includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, Type type, bool includeInactive, List<T> found)
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var component in go.components)
                if (!component.destroyed && type.IsInstanceOfType(component)) found.Add((T)(object)component);
            foreach (var child in go.transformField.children) Collect(child.owner, type, includeInactive, found);
        }

        /// <summary>
        /// Only a MeshFilter and a MeshRenderer are added in this stub, unlike Unity, which also
        /// adds a collider (a BoxCollider for a cube).
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            foreach (var child in transformField.children.ToArray()) child.owner.DestroyNow();
            foreach (var component in components.ToArray()) component.DestroyNow();
            transformField.SetParentRaw(null);
            destroyed = true;
            All.Remove(this);
        }
    }
}
