// Stand-in for Unity's UnityEngine.EventSystems.EventSystem with the standalone input module's mouse handling: press, select, drag a slider, click a button or toggle.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // The enabled event systems; the first is the current one.
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            get { return systems.Count > 0 ? systems[0] : null; }
        }

        [NonSerialized] GameObject selected;
        [NonSerialized] Selectable pressed;
        [NonSerialized] Vector2 lastPointer;

        public GameObject currentSelectedGameObject { get { return selected; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (this.selected == selected) return;
            this.selected = selected;
        }

        void OnEnable()
        {
            if (!systems.Contains(this)) systems.Add(this);
        }

        void OnDisable()
        {
            systems.Remove(this);
            pressed = null;
        }

        // The topmost raycast-target graphic under the screen point, over every canvas.
        internal static Graphic RaycastTop(Vector2 screen)
        {
            var hits = new List<UIRaycastHit>();
            foreach (var raycaster in GraphicRaycaster.Enabled.ToArray())
                if (raycaster != null && raycaster.isActiveAndEnabled) raycaster.Raycast(screen, hits);
            if (hits.Count == 0) return null;
            int best = 0;
            for (int i = 1; i < hits.Count; i++)
                if (GraphicRaycaster.Compare(hits[i], hits[best]) < 0) best = i;
            return hits[best].graphic;
        }

        // The input module: runs each frame on the current event system only.
        void Update()
        {
            if (current != this) return;
            Vector2 pointer = Input.MousePosition;

            if (Input.PointerDown(0)) Press(pointer);
            else if (Input.PointerUp(0)) Release(pointer);
            else if (pressed != null && pointer != lastPointer)
            {
                // Dragging: a pressed slider follows the pointer while the button is held.
                var held = pressed;
                Guard(() => held.PointerDrag(pointer));
            }
            lastPointer = pointer;
        }

        void Press(Vector2 pointer)
        {
            var hit = RaycastTop(pointer);
            // The control that takes the press: the first active, enabled Selectable at or above
            // the graphic hit (one that is not interactable takes it and does nothing).
            var handler = hit != null ? UIHierarchy.FirstActiveUp<Selectable>(hit.transform) : null;
            var handlerObject = handler != null ? handler.gameObject : null;
            if (selected != handlerObject) SetSelectedGameObject(null);
            pressed = handler;
            if (handler == null || !handler.IsInteractableNow) return;
            SetSelectedGameObject(handler.gameObject);
            Guard(() => handler.PointerDown(pointer));
        }

        void Release(Vector2 pointer)
        {
            var down = pressed;
            pressed = null;
            if (down == null) return;
            var hit = RaycastTop(pointer);
            // The click goes to the first active, enabled button or toggle under the pointer,
            // and only when that is the control the press went to.
            Selectable clicked = null;
            if (hit != null)
                for (var t = hit.transform; t != null && clicked == null; t = t.parentTransform)
                    foreach (var component in t.owner.components)
                        if (component is Selectable s && !s.destroyed && s.HandlesClick && s.isActiveAndEnabled) { clicked = s; break; }
            if (clicked != null && clicked == down) Guard(() => clicked.PointerClick());
        }

        // An exception in a listener is logged, and the input module carries on.
        static void Guard(Action call)
        {
            try { call(); }
            catch (Exception error) { Debug.LogException(error); }
        }
    }
}
