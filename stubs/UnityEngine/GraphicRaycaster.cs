// Stand-in for Unity's UnityEngine.UI.GraphicRaycaster: finds the raycast-target graphics of its canvas under a screen point, topmost first.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // One graphic under the pointer, with what the EventSystem sorts hits from several canvases by.
    internal struct UIRaycastHit
    {
        internal Graphic graphic;
        internal bool overlay;
        internal int sortingOrder;
        internal int depth;
        internal float distance;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour
    {
        // The raycasters that are active and enabled, in the order they were enabled.
        internal static readonly List<GraphicRaycaster> Enabled = new List<GraphicRaycaster>();

        void OnEnable() { if (!Enabled.Contains(this)) Enabled.Add(this); }

        void OnDisable() { Enabled.Remove(this); }

        internal Canvas canvas { get { return owner.GetComponentOfType(typeof(Canvas)) as Canvas; } }

        // The graphics the canvas draws, in drawing order (depth first, in sibling order: later
        // ones are drawn over earlier ones). A nested canvas draws its own graphics.
        static void Collect(Transform at, Canvas canvas, List<Graphic> drawn)
        {
            var go = at.owner;
            if (go.destroyed || !go.activeInHierarchy) return;
            if (at != canvas.transform && go.GetComponentOfType(typeof(Canvas)) != null) return;
            foreach (var component in go.components)
                if (component is Graphic graphic && !graphic.destroyed && graphic.isActiveAndEnabled) drawn.Add(graphic);
            foreach (var child in at.children.ToArray()) Collect(child, canvas, drawn);
        }

        // A Mask or RectMask2D on the graphic or above it (up to its canvas) that the point falls
        // outside of clips the graphic away.
        static bool Unclipped(Graphic graphic, Canvas canvas, Vector2 screen, Camera cam)
        {
            for (var t = graphic.transform; t != null; t = t.parentTransform)
            {
                foreach (var component in t.owner.components)
                {
                    if (component is Mask mask && !mask.destroyed && !Mask.Passes(mask, screen, cam)) return false;
                    if (component is RectMask2D clip && !clip.destroyed && !Mask.Passes(clip, screen, cam)) return false;
                }
                if (t == canvas.transform) break;
            }
            return true;
        }

        // The raycast-target graphics under the screen point, topmost first. Nothing when the
        // canvas is disabled or inactive.
        internal void Raycast(Vector2 screen, List<UIRaycastHit> hits)
        {
            var canvas = this.canvas;
            if (canvas == null || !canvas.enabled || !canvas.gameObject.activeInHierarchy) return;
            var cam = canvas.DrawingCamera;
            var drawn = new List<Graphic>();
            Collect(canvas.transform, canvas, drawn);
            Ray ray = RectTransformUtility.ScreenPointToRay(cam, screen);
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                var graphic = drawn[i];
                if (!graphic.raycastTarget) continue;
                var rect = graphic.rectTransform;
                if (rect == null) continue;
                if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, screen, cam, out var world)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screen, cam)) continue;
                if (!Unclipped(graphic, canvas, screen, cam)) continue;
                hits.Add(new UIRaycastHit
                {
                    graphic = graphic,
                    overlay = cam == null,
                    sortingOrder = canvas.sortingOrder,
                    depth = i,
                    distance = cam == null ? 0f : Vector3.Distance(ray.origin, world),
                });
            }
        }

        // Hits across canvases: overlay canvases over camera ones, then the higher sorting order,
        // then the later-drawn graphic, then the nearer one.
        internal static int Compare(UIRaycastHit a, UIRaycastHit b)
        {
            if (a.overlay != b.overlay) return a.overlay ? -1 : 1;
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
            return a.distance.CompareTo(b.distance);
        }
    }
}
