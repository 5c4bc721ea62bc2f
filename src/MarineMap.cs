/*
 * Maps 2D sea coordinates (across and depth) to the world XZ plane along two diagonal unit axes
 * and back. It also bounds the playable rectangle in those coordinates. Rays are projected onto
 * the y = 0 plane, and points are clamped to or tested against the rectangle in map space.
 */
using UnityEngine;

namespace Lanravan
{
    /// <summary>Marine rectangle on the sea plane.</summary>
    public static class MarineMap
    {
        public const float Width = 20f;
        // Map axes run diagonally across the world XZ plane.
        private static readonly Vector3 MapRight = new Vector3(1f, 0f, -1f).normalized;
        private static readonly Vector3 MapForward = new Vector3(1f, 0f, 1f).normalized;
        /// <summary>
        /// The bounds give 20 units across, matching Width, and 15.5 in depth.
        /// </summary>
        public const float MinX = -10f;
        public const float MaxX = 10f;
        public const float MinZ = -8f;
        public const float MaxZ = 7.5f;
        /// <summary>
        /// The lighthouse sits at map point (9, -7), with the lamp 5 units above it.
        /// </summary>
        public static readonly Vector3 LighthouseBase = ToWorld(9f, -7f);
        public static readonly Vector3 Lamp = ToWorld(9f, -7f, 5f);
        public static readonly Vector3 Harbour = ToWorld(6.3f, -7.4f, 0f);
        private static readonly Plane SeaPlane = new Plane(Vector3.up, Vector3.zero);
        public static readonly Vector3[] ProbePoints =
        {
            ToWorld(MinX, MinZ), ToWorld(MaxX, MinZ),
            ToWorld(MinX, MaxZ), ToWorld(MaxX, MaxZ), Harbour
        };

        /// <summary>
        /// The axes are orthonormal, so ToMap inverts this for the horizontal part; for example,
        /// (1, 0) maps to about (0.707, 0, -0.707).
        /// </summary>
        public static Vector3 ToWorld(float across, float depth, float height = 0f)
        {
            return MapRight * across + MapForward * depth + Vector3.up * height;
        }
        public static Vector2 ToMap(Vector3 point)
        {
            return new Vector2(Vector3.Dot(point, MapRight), Vector3.Dot(point, MapForward));
        }
        /// <summary>Where the ray meets the sea plane; false when it misses it.</summary>
        public static bool TryProject(Ray ray, out Vector3 point)
        {
            // Raycast fails for rays parallel to the sea or pointing away from it.
            bool hit = SeaPlane.Raycast(ray, out float enter);
            point = hit ? ray.GetPoint(enter) : Vector3.zero;
            return hit;
        }
        /// <summary>
        /// The result always lies on the sea plane at height 0.
        /// </summary>
        public static Vector3 ClampToSea(Vector3 point)
        {
            Vector2 map = ToMap(point);
            return ToWorld(Mathf.Clamp(map.x, MinX, MaxX), Mathf.Clamp(map.y, MinZ, MaxZ));
        }
        public static bool Contains(Vector3 point)
        {
            Vector2 m = ToMap(point);
            // The small tolerance lets edge points that went through a world round trip still
            // count as inside.
            const float e = .002f;
            return m.x >= MinX - e && m.x <= MaxX + e && m.y >= MinZ - e && m.y <= MaxZ + e;
        }
    }
}
