// Stand-in for Unity's text enums (TextAnchor, FontStyle, HorizontalWrapMode, VerticalWrapMode) and RectTransformUtility.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        LowerCenter = 7,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }

    public sealed class RectTransformUtility
    {
        RectTransformUtility() { }

        // The distance behind an overlay canvas that a camera-less ray starts from.
        const float OverlayRayDepth = 1000f;

        // The ray through a screen point: the camera's, or for no camera (an overlay canvas, whose
        // world units are screen pixels) a ray along +z through (x, y).
        internal static Ray ScreenPointToRay(Camera cam, Vector2 screenPoint)
        {
            if (cam != null) return cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return new Ray(new Vector3(screenPoint.x, screenPoint.y, -OverlayRayDepth), new Vector3(0f, 0f, 1f));
        }

        // Where the ray through the screen point meets the rect's plane, in world space.
        internal static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            var ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.forward, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        // Whether the screen point falls inside the rect (as Unity's RectangleContainsScreenPoint).
        internal static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            var r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}
