/*
 * Draws a proposed course as flat coloured quads just above the sea, one per pair of map points.
 * Configure must run first to add the mesh components and hide the renderer. Each Show rebuilds
 * the whole mesh and makes it visible. Hide only disables the renderer and keeps the last mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    /// <summary>Shows a proposed course as thin coloured strips on the sea.</summary>
    public sealed class CoursePreview : MonoBehaviour
    {
        [SerializeField] private MeshFilter filter;
        [SerializeField] private MeshRenderer view;
        private Mesh live;

        public void Configure(Material material)
        {
            filter = gameObject.AddComponent<MeshFilter>();
            view = gameObject.AddComponent<MeshRenderer>();
            filter.sharedMesh = new Mesh { name = "Proposed course" };
            view.sharedMaterial = material;
            view.enabled = false;
        }

        public void Hide()
        {
            if (view != null) view.enabled = false;
        }

        public void Show(Vector2[] points, bool danger)
        {
            Show(points, danger, null);
        }

        public void Show(Vector2[] points, bool danger, Color? gate)
        {
            // The first Show copies the shared mesh so later edits go to a mesh owned by this
            // component; later calls reuse that copy.
            if (live == null)
            {
                live = Instantiate(filter.sharedMesh);
                filter.sharedMesh = live;
            }
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Color> colors = new List<Color>();
            // Danger takes precedence over a gate colour, and a gate colour's alpha is replaced by
            // .9.
            Color kind = danger
                ? new Color(1f, .32f, .22f, .85f)
                : gate.HasValue
                    ? new Color(gate.Value.r, gate.Value.g, gate.Value.b, .9f)
                    : new Color(.5f, .92f, 1f, .8f);
            // Points are read as pairs (0,1), (2,3) and so on, so five points give two segments
            // and the last point is ignored.
            for (int i = 0; i < points.Length - 1; i += 2)
            {
                Vector2 start = points[i];
                Vector2 end = points[i + 1];
                // A segment is dropped whole when either end lies off the map.
                if (!MarineMap.Contains(MarineMap.ToWorld(start.x, start.y)) || !MarineMap.Contains(MarineMap.ToWorld(end.x, end.y))) continue;
                // Danger strips stop at 55% of their length and are wider, with half-widths of
                // .045 against .025 map units.
                if (danger) end = Vector2.Lerp(start, end, .55f);
                Vector2 direction = (end - start).normalized;
                Vector2 side = new Vector2(-direction.y, direction.x) * (danger ? .045f : .025f);
                Vector2[] corners = { start - side, start + side, end + side, end - side };
                int first = vertices.Count;
                foreach (Vector2 point in corners)
                {
                    // Each corner is raised 0.12 above the sea plane.
                    vertices.Add(MarineMap.ToWorld(point.x, point.y, .12f));
                    colors.Add(kind);
                }
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            // Clearing first keeps old triangle indices from pointing past the new vertex list.
            // With no segments the mesh is empty but the renderer is still enabled.
            live.Clear();
            live.SetVertices(vertices);
            live.SetTriangles(triangles, 0);
            live.SetColors(colors);
            live.RecalculateBounds();
            view.enabled = true;
        }
    }
}
