// Stand-in for Unity's UnityEngine.Object: Unity's null check, Instantiate (whole-tree clone with
// serialized fields copied and inside references remapped), Destroy at the end of the frame,
// DestroyImmediate at once, and the searches over the live objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        [NonSerialized] internal string objectName = "";
        [NonSerialized] internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool nullA = IsNull(a), nullB = IsNull(b);
            if (nullA || nullB) return nullA && nullB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        /// <summary>
        /// Unity hashes by instance ID; here it is the runtime's identity hash, so the numbers
        /// differ from Unity's but still agree with ==.
        /// </summary>
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        // ---- Searches -------------------------------------------------------------------------

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var found in Search(typeof(T), false)) return (T)found;
            return null;
        }

        /// <summary>
        /// The sort argument is ignored. Results follow the order of GameObject.All, with each game
        /// object before its own components, whereas Unity's None makes no promise about order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var list = new List<T>();
            foreach (var found in Search(typeof(T), inactive == FindObjectsInactive.Include)) list.Add((T)found);
            return list.ToArray();
        }

        static IEnumerable<Object> Search(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var component in go.components.ToArray())
                    if (!component.destroyed && type.IsInstanceOfType(component)) yield return component;
            }
        }

        // ---- Destruction ----------------------------------------------------------------------

        static readonly List<Object> pendingDestroy = new List<Object>();

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || pendingDestroy.Contains(obj)) return;
            pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        internal static void FlushDestroyed()
        {
            var batch = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var obj in batch) if (!IsNull(obj)) obj.DestroyNow();
        }

        internal static void ClearPending() { pendingDestroy.Clear(); }

        // ---- Instantiate ----------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // A null original falls through to CloneAsset and throws NullReferenceException here,
            // whereas Unity's Instantiate throws ArgumentException for it.
            GameObject source = original is Component c ? c.gameObject : null;
            if (source == null)
            {
                var copy = (T)original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            root.transform.SetParent(parent, false);
            if (root.activeInHierarchy) root.Activate();
            return (T)map[original];
        }

        // An asset (the game clones meshes) is copied field by field, its arrays as fresh copies.
        Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopySerialized(this, copy, GetType(), null, GetType().Assembly == typeof(Object).Assembly);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = GameObject.CreateDormant(source.name, source.transform is RectTransform);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var made = copy.AttachDormant(component.GetType());
                map[component] = made;
            }
            foreach (var child in source.transform.children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            CopySerialized(from, to, from.GetType(), map, false);
        }

        static bool Serialized(FieldInfo field, bool engine)
        {
            if (field.IsStatic || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (engine) return true;
            if (field.IsInitOnly) return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        static void CopySerialized(object from, object to, Type type, Dictionary<Object, Object> map, bool engineAsset)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = engineAsset || t.Assembly == typeof(Object).Assembly;
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(field, engine)) continue;
                    object value = field.GetValue(from);
                    if (!CopyValue(value, field.FieldType, map, out object copied)) continue;
                    field.SetValue(to, copied);
                }
            }
        }

        // Unity serializes plain values, references to engine objects and arrays of those.
        // Anything else keeps the clone's own value.
        static bool CopyValue(object value, Type type, Dictionary<Object, Object> map, out object copied)
        {
            copied = value;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value is Object o && map != null && map.TryGetValue(o, out var inside)) copied = inside;
                return true;
            }
            // Every struct is copied whole here, whereas Unity copies only its own structs and
            // [Serializable] ones.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (value == null) return true;
            if (type.IsArray)
            {
                var source = (Array)value;
                var element = type.GetElementType();
                var array = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                    if (CopyValue(source.GetValue(i), element, map, out var item)) array.SetValue(item, i);
                copied = array;
                return true;
            }
            // A List<T> field or a [Serializable] class field lands here, so the clone keeps what
            // its own initialisers made. Unity deep-copies both kinds of field into the clone.
            return false;
        }
    }
}
