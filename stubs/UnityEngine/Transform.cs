// Stand-in for Unity's Transform and RectTransform: local pose under a parent chain, world pose,
// directions, sibling order, Find; RectTransform lays itself out from anchors, pivot, sizeDelta
// and anchoredPosition inside its parent's rect, and a root canvas's RectTransform is driven by
// its Canvas (placed in front of its camera, sized to the screen over the scale factor).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        [SerializeField] internal Vector3 m_LocalPosition;
        [SerializeField] internal Quaternion m_LocalRotation = Quaternion.Identity;
        [SerializeField] internal Vector3 m_LocalScale = Vector3.one;

        public virtual Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        // A root canvas's pose comes from its camera, not from its parent chain.
        internal virtual bool Driven(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = default(Vector3); rotation = Quaternion.Identity; scale = Vector3.one;
            return false;
        }

        internal Vector3 TransformPoint(Vector3 point)
        {
            if (Driven(out var p, out var r, out var s)) return p + Quaternion.Rotate(r, Vector3.Scale(s, point));
            var local = localPosition + Quaternion.Rotate(m_LocalRotation, Vector3.Scale(m_LocalScale, point));
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 world)
        {
            if (Driven(out var p, out var r, out var s))
                return Divide(Quaternion.Rotate(Quaternion.Inverse(r), world - p), s);
            var inParent = parentTransform == null ? world : parentTransform.InverseTransformPoint(world);
            return Divide(Quaternion.Rotate(Quaternion.Inverse(m_LocalRotation), inParent - localPosition), m_LocalScale);
        }

        static Vector3 Divide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }

        public Vector3 position
        {
            get
            {
                if (Driven(out var p, out _, out _)) return p;
                return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get
            {
                if (Driven(out _, out var r, out _)) return r;
                return parentTransform == null ? m_LocalRotation : parentTransform.rotation * m_LocalRotation;
            }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 right
        {
            get { return Quaternion.Rotate(rotation, new Vector3(1, 0, 0)); }
        }

        public Vector3 up
        {
            get { return Quaternion.Rotate(rotation, new Vector3(0, 1, 0)); }
        }

        public Vector3 forward
        {
            get { return Quaternion.Rotate(rotation, new Vector3(0, 0, 1)); }
        }

        /// <summary>
        /// Read-only here; in Unity parent can also be set, which acts as SetParent with
        /// worldPositionStays true.
        /// </summary>
        public Transform parent { get { return parentTransform; } }

        /// <summary>
        /// worldPositionStays is ignored: the local position, rotation and scale are kept, so the
        /// world pose follows the new parent, whereas Unity with true adjusts the local values to
        /// keep the world pose.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            bool before = owner.activeInHierarchy;
            bool after = owner.activeSelf && (parent == null || parent.owner.activeInHierarchy);
            if (before && !after) owner.Deactivate();
            SetParentRaw(parent);
            if (!before && after) owner.Activate();
        }

        internal void SetParentRaw(Transform parent)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in at.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        /// <summary>
        /// A root reports 0 here; in Unity a root's index is its place among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }

        /// <summary>
        /// On a root this does nothing here, while Unity reorders the scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100, 100);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; } }
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }

        public Vector2 sizeDelta
        {
            get { return RootCanvas(out _) != null ? Size : m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Mul(m_SizeDelta, m_Pivot); }
            set
            {
                var offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Mul(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                var offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Mul(offset, m_Pivot);
            }
        }

        static Vector2 Mul(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        Rect ParentRect { get { return parentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0); } }

        Vector2 Size
        {
            get
            {
                var canvas = RootCanvas(out _);
                if (canvas != null) return canvas.RectSize;
                var parent = ParentRect;
                return new Vector2(parent.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                    parent.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
            }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                var p = RootCanvas(out _) != null ? new Vector2(0.5f, 0.5f) : m_Pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                var parent = ParentRect;
                var anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                return new Vector2(parent.xMin + anchor.x * parent.width, parent.yMin + anchor.y * parent.height);
            }
        }

        /// <summary>
        /// Only the getter is overridden: under a RectTransform parent x and y come from anchors
        /// and anchoredPosition, so setting localPosition or position only takes effect in z here,
        /// whereas Unity moves anchoredPosition to match.
        /// </summary>
        public override Vector3 localPosition
        {
            get
            {
                if (!(parentTransform is RectTransform)) return m_LocalPosition;
                var at = AnchorReference + m_AnchoredPosition;
                return new Vector3(at.x, at.y, m_LocalPosition.z);
            }
        }

        // The canvas that drives this transform, when this is a root canvas.
        internal Canvas RootCanvas(out Camera camera)
        {
            camera = null;
            var canvas = owner.GetComponentOfType(typeof(Canvas)) as Canvas;
            if (canvas == null) return null;
            for (var t = parentTransform; t != null; t = t.parentTransform)
                if (t.owner.GetComponentOfType(typeof(Canvas)) != null) return null;
            camera = canvas.DrawingCamera;
            return canvas;
        }

        internal override bool Driven(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            var canvas = RootCanvas(out var camera);
            if (canvas == null) return base.Driven(out position, out rotation, out scale);
            float factor = canvas.scaleFactor;
            if (camera == null)
            {
                var pixels = canvas.PixelSize;
                position = new Vector3(pixels.x / 2, pixels.y / 2, 0);
                rotation = Quaternion.Identity;
                scale = new Vector3(factor, factor, factor);
                return true;
            }
            var view = camera.transform;
            rotation = view.rotation;
            position = view.position + view.forward * canvas.planeDistance;
            float s = camera.WorldHeightAt(canvas.planeDistance) * factor / camera.pixelHeightInternal;
            scale = new Vector3(s, s, s);
            return true;
        }

        /// <summary>
        /// A null or shorter-than-four array throws here; Unity logs an error and returns instead.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
