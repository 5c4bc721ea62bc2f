using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    /// <summary>
    /// Markings moving along a path at sea. Built as ONE mesh of quads so a wake costs
    /// a single draw call, with its vertex lists reused on every rebuild.
    ///
    /// Reads as water rather than signage: every chip has its own size, phase and
    /// strength, they fade out at the ends, the set drifts and lifts slightly, and the
    /// whole train follows the flow.
    ///
    /// The mesh is rebuilt in LateUpdate while the wake is shown.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class FloatingDashes : MonoBehaviour
    {
        [SerializeField] private Vector2[] path = new Vector2[0];
        [SerializeField] private bool loop;
        [SerializeField] private Color tint = Color.white;
        [SerializeField] private Mesh mesh;
        [SerializeField] private MeshRenderer view;
        [SerializeField] private int dashCount;

        [SerializeField] private float dash = 0.36f;
        [SerializeField] private float gap = 0.24f;
        [SerializeField] private float width = 0.07f;
        [SerializeField] private float drift = 0.16f;
        [SerializeField] private float sway = 0.07f;
        [SerializeField] private float height = 0.05f;

        /// <summary>
        /// Set by Rebuild, so it counts only the chips actually emitted on the last rebuild.
        /// </summary>
        public int Dashes { get { return dashCount; } }
        public Color Tint { get { return tint; } }
        public bool Shown { get { return view != null && view.enabled; } }
        public float Width { get { return width; } }

        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> triangles = new List<int>();

        public void Configure(Vector2[] mapPath, bool closed, Color color, Material material, int order,
            float lineWidth = 0.07f)
        {
            path = mapPath;
            loop = closed;
            tint = color;
            width = lineWidth;
            view = GetComponent<MeshRenderer>();
            view.sharedMaterial = material;
            view.sortingOrder = order;
            // The mesh is created only once and reused when Configure runs again. It is marked
            // dynamic because LateUpdate rewrites it every frame.
            if (mesh == null)
            {
                mesh = new Mesh { name = name };
                mesh.MarkDynamic();
                GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            // Builds at time zero so the wake has geometry before its first LateUpdate.
            Rebuild(0f);
        }

        /// <summary>Re-tints a wake already on the water.</summary>
        public void SetLook(Color color, float lineWidth)
        {
            tint = color;
            width = lineWidth;
            // Outside play mode, Time.time does not advance, so the edit-time look is drawn at
            // phase zero.
            Rebuild(Application.isPlaying ? Time.time : 0f);
        }

        /// <summary>Hides or shows the wake without rebuilding it.</summary>
        public void Show(bool visible)
        {
            if (view != null) view.enabled = visible;
        }

        private void LateUpdate()
        {
            // A hidden wake keeps its last mesh and costs no rebuild.
            if (view != null && view.enabled) Rebuild(Time.time);
        }

        public void Rebuild(float time)
        {
            // With fewer than two points there is no segment to walk, so the previous mesh is left
            // as it was.
            if (mesh == null || path == null || path.Length < 2) return;
            vertices.Clear();
            colors.Clear();
            triangles.Clear();

            float total = Length();
            float step = dash + gap;
            // How far the whole pattern has travelled downstream, wrapped onto one step so
            // chips enter and leave one at a time instead of stepping.
            float flow = Mathf.Repeat(time * drift, step);

            int count = 0;
            // Starts one step upstream so a chip straddling the path's start is clipped to it. For
            // example, with the default step 0.6 and drift 0.16, at time 10 the flow is
            // Repeat(1.6, 0.6) = 0.4. The first start is then -0.2, which gives a chip from 0 to
            // 0.16, and the next runs from 0.4 to 0.76.
            for (float start = flow - step; start < total; start += step)
            {
                float a = Mathf.Max(0f, start);
                float b = Mathf.Min(total, start + dash);
                // Clipped slivers under 0.04 are dropped without taking an index, so chip indices
                // stay consecutive.
                if (b - a < 0.04f) continue;
                AddDash(a, b, time, count);
                count++;
            }
            dashCount = count;

            // Cleared first so the old triangle indices never refer past the new, possibly
            // shorter, vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        // One chip as a small ribbon: down the chip, its own flutter, its own brightness,
        // fading toward both of its ends.
        private void AddDash(float a, float b, float time, int index)
        {
            // Brightness swings between 0.44 and 1.0, and the index offsets each chip's phase.
            float life = 0.72f + 0.28f * Mathf.Sin(index * 1.7f + time * 2.1f);
            int first = vertices.Count;
            // Four steps give five cross-sections per chip: 10 vertices and 8 triangles.
            const int steps = 4;
            for (int i = 0; i <= steps; i++)
            {
                float u = Mathf.Lerp(a, b, i / (float)steps);
                Vector2 tangent;
                Vector2 p = At(u, out tangent);
                // The tangent turned a quarter to the left, so sway and width act across the flow.
                Vector2 side = new Vector2(-tangent.y, tangent.x);
                p += side * (sway * Mathf.Sin(u * 2.3f + time * 1.25f));

                // With the default height of 0.05, the lift stays between 0.03 and 0.07.
                float lift = height + 0.02f * Mathf.Sin(u * 3.1f + time * 1.7f);
                Vector3 centre = MarineMap.ToWorld(p.x, p.y, lift);
                Vector3 half = MarineMap.ToWorld(side.x, side.y, 0f) * (width * 0.5f);

                // Only the two end cross-sections are dimmed, to 35% of the chip's alpha.
                float fade = (i == 0 || i == steps) ? 0.35f : 1f;
                Color c = tint;
                c.a *= life * fade;
                vertices.Add(centre - half);
                vertices.Add(centre + half);
                colors.Add(c);
                colors.Add(c);

                if (i == 0) continue;
                // i0 is the first vertex of the previous cross-section. Each step closes one quad
                // from two triangles.
                int i0 = first + (i - 1) * 2;
                triangles.Add(i0); triangles.Add(i0 + 2); triangles.Add(i0 + 1);
                triangles.Add(i0 + 1); triangles.Add(i0 + 2); triangles.Add(i0 + 3);
            }
        }

        private float Length()
        {
            float total = 0f;
            // A loop adds the closing segment from the last point back to the first, through the
            // modulo.
            int segments = loop ? path.Length : path.Length - 1;
            for (int i = 0; i < segments; i++)
                total += Vector2.Distance(path[i], path[(i + 1) % path.Length]);
            return total;
        }

        // Walks the polyline by distance. `tangent` is the way the water runs here.
        private Vector2 At(float s, out Vector2 tangent)
        {
            int segments = loop ? path.Length : path.Length - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector2 a = path[i];
                Vector2 b = path[(i + 1) % path.Length];
                float len = Vector2.Distance(a, b);
                // The last segment takes any leftover distance, and Min clamps the point to its
                // end.
                if (s <= len || i == segments - 1)
                {
                    // A zero-length segment would divide by zero, so it falls back to pointing
                    // right.
                    tangent = len > 0.0001f ? (b - a) / len : Vector2.right;
                    return a + tangent * Mathf.Min(s, len);
                }
                s -= len;
            }
            // Reached only when there are no segments at all.
            tangent = Vector2.right;
            return path[0];
        }
    }
}
