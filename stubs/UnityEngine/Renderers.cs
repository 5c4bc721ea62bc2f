// Stand-in for Unity's Renderer, MeshRenderer, LineRenderer and SpriteRenderer: the state the
// renderer device would read (nothing is drawn) and the world-space bounds Unity reports.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    // Renderer is a Component with its own enabled flag; it is not a Behaviour in Unity.
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [SerializeField] int m_SortingOrder;
        [SerializeField] Rendering.ShadowCastingMode m_CastShadows = Rendering.ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Material sharedMaterial { get { return m_Material; } set { m_Material = value; } }
        public int sortingOrder
        {
            get { return m_SortingOrder; }
            set { m_SortingOrder = Math.Max(short.MinValue, Math.Min(short.MaxValue, value)); }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get { return m_CastShadows; } set { m_CastShadows = value; } }
        public bool receiveShadows { get { return m_ReceiveShadows; } set { m_ReceiveShadows = value; } }

        // The world-space axis-aligned box around what this renderer draws.
        public Bounds bounds
        {
            get { return WorldBounds(); }
        }

        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }

        // The world box around a local box: all eight corners through the transform.
        internal Bounds ThroughTransform(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var t = transform;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_FlipX;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
        public bool flipX { get { return m_FlipX; } set { m_FlipX = value; } }

        internal override Bounds WorldBounds()
        {
            if (m_Sprite == null) return base.WorldBounds();
            var local = m_Sprite.bounds;
            // Flipping mirrors the sprite about its pivot, the local origin.
            if (m_FlipX) local.center = new Vector3(-local.center.x, local.center.y, local.center.z);
            return ThroughTransform(local);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        // A new LineRenderer holds two points, (0,0,0) and (0,0,1), one unit wide, as in Unity.
        [SerializeField] Vector3[] m_Positions = { new Vector3(0, 0, 0), new Vector3(0, 0, 1) };
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] float m_StartWidth = 1f;
        [SerializeField] float m_EndWidth = 1f;

        public bool useWorldSpace { get { return m_UseWorldSpace; } set { m_UseWorldSpace = value; } }
        public float startWidth { get { return m_StartWidth; } set { m_StartWidth = value; } }
        public float endWidth { get { return m_EndWidth; } set { m_EndWidth = value; } }

        // Resizing keeps the existing points; new ones start at zero.
        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_Positions[index] = position;
        }

        // Sets as many points as the array holds, up to positionCount.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }

        // Copies up to the array's length and returns the number of points copied.
        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) return 0;
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, count);
            return count;
        }
    }
}
