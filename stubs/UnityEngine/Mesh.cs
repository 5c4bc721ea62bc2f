// Stand-in for Unity's Mesh and MeshFilter: vertex data kept on the CPU (nothing is drawn), with
// the built-in cube mesh that GameObject.CreatePrimitive uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Vertex channels: an absent channel is an empty array, as Unity's getters return.
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Color[] m_Colors = Array.Empty<Color>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        int[] m_Triangles = Array.Empty<int>();

        public Mesh() { }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { SetVertexArray(value ?? Array.Empty<Vector3>()); }
        }

        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set { SetIndexArray(value ?? Array.Empty<int>()); }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set
            {
                var array = value ?? Array.Empty<Color>();
                m_Colors = (Color[])array.Clone();
            }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UV.Clone(); }
            set
            {
                var array = value ?? Array.Empty<Vector2>();
                m_UV = (Vector2[])array.Clone();
            }
        }

        // Clears the vertex data and the triangles (Unity keeps the vertex layout).
        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color>();
            m_UV = Array.Empty<Vector2>();
            m_Triangles = Array.Empty<int>();
        }

        // Only a hint to the graphics driver in Unity.
        public void MarkDynamic() { }

        public void RecalculateBounds() { }

        public void RecalculateNormals() { }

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
            SetIndexArray(triangles == null ? Array.Empty<int>() : triangles.ToArray());
        }

        void SetVertexArray(Vector3[] array)
        {
            int count = array.Length;
            if (count != m_Vertices.Length)
            {
                // Unity keeps the other channels and resizes them to the new vertex count.
                if (m_Colors.Length > 0) Array.Resize(ref m_Colors, count);
                if (m_UV.Length > 0) Array.Resize(ref m_UV, count);
            }
            m_Vertices = (Vector3[])array.Clone();
        }

        void SetIndexArray(int[] array)
        {
            m_Triangles = (int[])array.Clone();
        }

        // ---- Built-in primitives ---------------------------------------------------------------

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        // The shared built-in mesh of a primitive (the game only makes cubes), with Unity's size:
        // the cube spans -0.5..0.5.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && !IsNull(cached)) return cached;
            Mesh mesh = Cube();
            mesh.name = "Cube";
            primitives[type] = mesh;
            return mesh;
        }

        static Mesh Build(List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh();
            mesh.m_Vertices = v.ToArray();
            mesh.m_UV = uv.ToArray();
            mesh.m_Triangles = t.ToArray();
            return mesh;
        }

        // Adds a quad (a, b, c, d in order around the face) whose front faces along normal,
        // wound clockwise seen from the front as Unity's front faces are.
        static void Face(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 center, Vector3 right, Vector3 up, Vector3 normal)
        {
            int start = v.Count;
            v.Add(center - right - up); uv.Add(new Vector2(0, 0));
            v.Add(center + right - up); uv.Add(new Vector2(1, 0));
            v.Add(center + right + up); uv.Add(new Vector2(1, 1));
            v.Add(center - right + up); uv.Add(new Vector2(0, 1));
            // Winding chosen so that the cross product of the edges points along the normal in a
            // left-handed frame (clockwise when looked at from the front).
            var a = v[start]; var b = v[start + 1]; var c = v[start + 2];
            bool alongNormal = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0;
            if (alongNormal) { t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3); }
            else { t.Add(start); t.Add(start + 2); t.Add(start + 1); t.Add(start); t.Add(start + 3); t.Add(start + 2); }
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            var x = new Vector3(0.5f, 0, 0); var y = new Vector3(0, 0.5f, 0); var z = new Vector3(0, 0, 0.5f);
            Face(v, uv, t, z, -x, y, new Vector3(0, 0, 1));
            Face(v, uv, t, -z, x, y, new Vector3(0, 0, -1));
            Face(v, uv, t, x, z, y, new Vector3(1, 0, 0));
            Face(v, uv, t, -x, -z, y, new Vector3(-1, 0, 0));
            Face(v, uv, t, y, x, z, new Vector3(0, 1, 0));
            Face(v, uv, t, -y, x, -z, new Vector3(0, -1, 0));
            return Build(v, uv, t);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }
}
