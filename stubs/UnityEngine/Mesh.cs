// Stand-in for Unity's Mesh and MeshFilter: vertex data kept on the CPU (nothing is drawn), with
// Unity's checks on array sizes, bounds recalculated when triangles are set, and the built-in
// primitive meshes that GameObject.CreatePrimitive uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Vertex channels: an absent channel is an empty array, as Unity's getters return.
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Color[] m_Colors = Array.Empty<Color>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        int[] m_Triangles = Array.Empty<int>();
        Bounds m_Bounds;
        bool m_Dynamic;

        public Mesh() { }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { SetVertexArray(value ?? Array.Empty<Vector3>()); }
        }

        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set { SetIndexArray(value ?? Array.Empty<int>(), true); }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set
            {
                var array = value ?? Array.Empty<Color>();
                if (!ChannelFits(array.Length, "colors")) return;
                m_Colors = (Color[])array.Clone();
            }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UV.Clone(); }
            set
            {
                var array = value ?? Array.Empty<Vector2>();
                if (!ChannelFits(array.Length, "uv")) return;
                m_UV = (Vector2[])array.Clone();
            }
        }

        // The local-space bounds (Unity's Mesh.bounds).
        internal Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        internal int vertexCount { get { return m_Vertices.Length; } }

        internal Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } }

        internal bool isDynamic { get { return m_Dynamic; } }

        // Clears the vertex data and the triangles (Unity keeps the vertex layout).
        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color>();
            m_UV = Array.Empty<Vector2>();
            m_Triangles = Array.Empty<int>();
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        // Only a hint to the graphics driver in Unity.
        public void MarkDynamic() { m_Dynamic = true; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) b.Encapsulate(m_Vertices[i]);
            m_Bounds = b;
        }

        // Each vertex normal is the normalised sum of the (area-weighted) normals of the
        // triangles that share the vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[m_Vertices.Length];
            for (int t = 0; t + 2 < m_Triangles.Length; t += 3)
            {
                int a = m_Triangles[t], b = m_Triangles[t + 1], c = m_Triangles[t + 2];
                var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                sum[a] += face; sum[b] += face; sum[c] += face;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            m_Normals = sum;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            SetVertexArray(inVertices == null ? Array.Empty<Vector3>() : inVertices.ToArray());
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors == null ? Array.Empty<Color>() : inColors.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh != 0)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            SetIndexArray(triangles == null ? Array.Empty<int>() : triangles.ToArray(), true);
        }

        void SetVertexArray(Vector3[] array)
        {
            int count = array.Length;
            if (count != m_Vertices.Length)
            {
                // Unity keeps the other channels and resizes them to the new vertex count.
                if (m_Normals.Length > 0) Array.Resize(ref m_Normals, count);
                if (m_Colors.Length > 0) Array.Resize(ref m_Colors, count);
                if (m_UV.Length > 0) Array.Resize(ref m_UV, count);
            }
            m_Vertices = (Vector3[])array.Clone();
        }

        void SetIndexArray(int[] array, bool calculateBounds)
        {
            if (array.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int index in array)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + array.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            m_Triangles = (int[])array.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        bool ChannelFits(int length, string channel)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh();
            copy.m_Vertices = (Vector3[])m_Vertices.Clone();
            copy.m_Normals = (Vector3[])m_Normals.Clone();
            copy.m_Colors = (Color[])m_Colors.Clone();
            copy.m_UV = (Vector2[])m_UV.Clone();
            copy.m_Triangles = (int[])m_Triangles.Clone();
            copy.m_Bounds = m_Bounds;
            copy.m_Dynamic = m_Dynamic;
            return copy;
        }

        // ---- Built-in primitives ---------------------------------------------------------------

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        // The shared built-in mesh of a primitive, with Unity's sizes: the cube, sphere and quad
        // span -0.5..0.5, the cylinder and capsule are 2 high, the plane is 10 x 10 in XZ.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && !IsNull(cached)) return cached;
            Mesh mesh;
            switch (type)
            {
                case PrimitiveType.Cube: mesh = Cube(); break;
                case PrimitiveType.Quad: mesh = Quad(); break;
                case PrimitiveType.Plane: mesh = PlaneMesh(); break;
                case PrimitiveType.Sphere: mesh = Revolved(16, 12, 0.5f, 0f, 0.5f); break;
                case PrimitiveType.Capsule: mesh = Revolved(16, 12, 0.5f, 0.5f, 1f); break;
                default: mesh = CylinderMesh(20); break;
            }
            mesh.name = type == PrimitiveType.Cube ? "Cube" : type == PrimitiveType.Quad ? "Quad"
                : type == PrimitiveType.Plane ? "Plane" : type == PrimitiveType.Sphere ? "Sphere"
                : type == PrimitiveType.Capsule ? "Capsule" : "Cylinder";
            mesh.RecalculateBounds();
            primitives[type] = mesh;
            return mesh;
        }

        static Mesh Build(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh();
            mesh.m_Vertices = v.ToArray();
            mesh.m_Normals = n.ToArray();
            mesh.m_UV = uv.ToArray();
            mesh.m_Triangles = t.ToArray();
            return mesh;
        }

        // Adds a quad (a, b, c, d in order around the face) whose front faces along normal,
        // wound clockwise seen from the front as Unity's front faces are.
        static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t,
            Vector3 center, Vector3 right, Vector3 up, Vector3 normal)
        {
            int start = v.Count;
            v.Add(center - right - up); uv.Add(new Vector2(0, 0));
            v.Add(center + right - up); uv.Add(new Vector2(1, 0));
            v.Add(center + right + up); uv.Add(new Vector2(1, 1));
            v.Add(center - right + up); uv.Add(new Vector2(0, 1));
            for (int i = 0; i < 4; i++) n.Add(normal);
            // Winding chosen so that the cross product of the edges points along the normal in a
            // left-handed frame (clockwise when looked at from the front).
            var a = v[start]; var b = v[start + 1]; var c = v[start + 2];
            bool alongNormal = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0;
            if (alongNormal) { t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3); }
            else { t.Add(start); t.Add(start + 2); t.Add(start + 1); t.Add(start); t.Add(start + 3); t.Add(start + 2); }
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            var x = new Vector3(0.5f, 0, 0); var y = new Vector3(0, 0.5f, 0); var z = new Vector3(0, 0, 0.5f);
            Face(v, n, uv, t, z, -x, y, new Vector3(0, 0, 1));
            Face(v, n, uv, t, -z, x, y, new Vector3(0, 0, -1));
            Face(v, n, uv, t, x, z, y, new Vector3(1, 0, 0));
            Face(v, n, uv, t, -x, -z, y, new Vector3(-1, 0, 0));
            Face(v, n, uv, t, y, x, z, new Vector3(0, 1, 0));
            Face(v, n, uv, t, -y, x, -z, new Vector3(0, -1, 0));
            return Build(v, n, uv, t);
        }

        static Mesh Quad()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Face(v, n, uv, t, Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0), new Vector3(0, 0, -1));
            return Build(v, n, uv, t);
        }

        static Mesh PlaneMesh()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Face(v, n, uv, t, Vector3.zero, new Vector3(5f, 0, 0), new Vector3(0, 0, 5f), new Vector3(0, 1, 0));
            return Build(v, n, uv, t);
        }

        // A surface of revolution about y: hemispheres of the radius joined by a straight part
        // of half-length halfStraight (0 gives a sphere).
        static Mesh Revolved(int sides, int rings, float radius, float halfStraight, float halfHeight)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float polar = (float)Math.PI * r / rings;
                float ny = (float)Math.Cos(polar), ring = (float)Math.Sin(polar);
                float offset = ny >= 0 ? halfStraight : -halfStraight;
                for (int s = 0; s <= sides; s++)
                {
                    float azimuth = 2f * (float)Math.PI * s / sides;
                    var normal = new Vector3(ring * (float)Math.Cos(azimuth), ny, ring * (float)Math.Sin(azimuth));
                    v.Add(normal * radius + new Vector3(0, offset, 0));
                    n.Add(normal);
                    uv.Add(new Vector2((float)s / sides, 1f - (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = r * (sides + 1) + s, b = a + sides + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b);
                    t.Add(a + 1); t.Add(b + 1); t.Add(b);
                }
            return Build(v, n, uv, t);
        }

        static Mesh CylinderMesh(int sides)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= sides; s++)
            {
                float azimuth = 2f * (float)Math.PI * s / sides;
                var normal = new Vector3((float)Math.Cos(azimuth), 0, (float)Math.Sin(azimuth));
                v.Add(normal * 0.5f + new Vector3(0, -1, 0)); n.Add(normal); uv.Add(new Vector2((float)s / sides, 0));
                v.Add(normal * 0.5f + new Vector3(0, 1, 0)); n.Add(normal); uv.Add(new Vector2((float)s / sides, 1));
            }
            for (int s = 0; s < sides; s++)
            {
                int a = s * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
            }
            foreach (float y in new[] { -1f, 1f })
            {
                int center = v.Count;
                v.Add(new Vector3(0, y, 0)); n.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= sides; s++)
                {
                    float azimuth = 2f * (float)Math.PI * s / sides;
                    float cx = (float)Math.Cos(azimuth), cz = (float)Math.Sin(azimuth);
                    v.Add(new Vector3(cx * 0.5f, y, cz * 0.5f)); n.Add(new Vector3(0, y, 0));
                    uv.Add(new Vector2(0.5f + cx * 0.5f, 0.5f + cz * 0.5f));
                }
                for (int s = 0; s < sides; s++)
                {
                    if (y > 0) { t.Add(center); t.Add(center + s + 2); t.Add(center + s + 1); }
                    else { t.Add(center); t.Add(center + s + 1); t.Add(center + s + 2); }
                }
            }
            return Build(v, n, uv, t);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }
}
