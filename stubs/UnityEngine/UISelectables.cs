// Stand-in for Unity's UnityEngine.UI Selectable, ColorBlock, Button, Toggle and Slider: state, events and the layout the controls drive; the EventSystem feeds them the pointer.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        Color m_HighlightedColor, m_PressedColor, m_DisabledColor;

        public Color highlightedColor { get { return m_HighlightedColor; } set { m_HighlightedColor = value; } }
        public Color pressedColor { get { return m_PressedColor; } set { m_PressedColor = value; } }
        internal Color disabledColor { get { return m_DisabledColor; } set { m_DisabledColor = value; } }

        // Unity's default block.
        internal static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    m_HighlightedColor = new Color32(245, 245, 245, 255),
                    m_PressedColor = new Color32(200, 200, 200, 255),
                    m_DisabledColor = new Color32(200, 200, 200, 128),
                };
            }
        }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        public bool interactable
        {
            get { return m_Interactable; }
        }

        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }

        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }

        // Active, enabled and interactable: what a pointer press needs.
        internal bool IsInteractableNow { get { return isActiveAndEnabled && m_Interactable; } }

        // Pointer messages from the EventSystem's input module (screen pixels).
        internal virtual void PointerDown(Vector2 screen) { }
        internal virtual void PointerDrag(Vector2 screen) { }
        internal virtual void PointerClick() { }
        internal virtual bool HandlesClick { get { return false; } }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } }

        internal override bool HandlesClick { get { return true; } }

        internal override void PointerClick()
        {
            if (!IsInteractableNow) return;
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public readonly ToggleEvent onValueChanged = new ToggleEvent();

        // The checkmark: shown (its Image enabled) while the toggle is on.
        [SerializeField] internal Graphic graphic;

        [SerializeField] bool m_IsOn;

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                ShowGraphic();
                onValueChanged.Invoke(m_IsOn);
            }
        }

        internal void ShowGraphic()
        {
            if (graphic != null) graphic.enabled = m_IsOn;
        }

        void OnEnable() { ShowGraphic(); }

        void Start() { ShowGraphic(); }

        internal override bool HandlesClick { get { return true; } }

        internal override void PointerClick()
        {
            if (!IsInteractableNow) return;
            isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] RectTransform m_FillRect;
        [SerializeField] RectTransform m_HandleRect;

        // Where in the handle the pointer took hold of it, so dragging the handle keeps that grip.
        [NonSerialized] Vector2 dragOffset;

        public SliderEvent onValueChanged { get { return m_OnValueChanged; } }

        public float minValue
        {
            get { return m_MinValue; }
            set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); UpdateVisuals(); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); UpdateVisuals(); }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); }
        }

        public float value
        {
            get { return m_WholeNumbers ? (float)Math.Round(m_Value) : m_Value; }
            set { Set(value); }
        }

        // The value as a proportion from min (0) to max (1).
        internal float normalizedValue
        {
            get
            {
                if (Mathf.Approximately(m_MinValue, m_MaxValue)) return 0f;
                return Mathf.Clamp01((value - m_MinValue) / (m_MaxValue - m_MinValue));
            }
            set { this.value = m_MinValue + (m_MaxValue - m_MinValue) * Mathf.Clamp01(value); }
        }

        internal RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }
        internal RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }

        float Clamp(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = (float)Math.Round(v);
            return v;
        }

        void Set(float input)
        {
            float next = Clamp(input);
            if (m_Value == next) return;
            m_Value = next;
            UpdateVisuals();
            m_OnValueChanged.Invoke(next);
        }

        void OnEnable()
        {
            // The stored value is brought into range without a callback, as on load.
            m_Value = Clamp(m_Value);
            UpdateVisuals();
        }

        static RectTransform Container(RectTransform child)
        {
            return child != null ? child.parentTransform as RectTransform : null;
        }

        // The Fill spans the left of its area up to the value; the Handle's anchors sit at it.
        internal void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null && Container(m_FillRect) != null)
            {
                m_FillRect.anchorMin = Vector2.zero;
                m_FillRect.anchorMax = new Vector2(n, 1f);
            }
            if (m_HandleRect != null && Container(m_HandleRect) != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, 0f);
                m_HandleRect.anchorMax = new Vector2(n, 1f);
            }
        }

        // The rect a pointer position is measured along: the handle's area, else the fill's,
        // else the slider's own.
        RectTransform TrackRect
        {
            get
            {
                var track = Container(m_HandleRect);
                if (track == null) track = Container(m_FillRect);
                if (track == null) track = transform as RectTransform;
                return track;
            }
        }

        // Sets the value from a screen point: its proportion along the track, with the pointer's
        // grip on the handle (if it took hold of it) taken off.
        void SetValueFromScreenPoint(Vector2 screen, Vector2 offset)
        {
            var track = TrackRect;
            if (track == null) return;
            var r = track.rect;
            if (r.width <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(track, screen, UIHierarchy.EventCamera(transform), out var local)) return;
            float x = local.x - r.xMin - offset.x;
            normalizedValue = Mathf.Clamp01(x / r.width);
        }

        // A press on the handle takes hold of it where it was pressed; a press elsewhere on the
        // slider moves the value to the pointer at once.
        internal override void PointerDown(Vector2 screen)
        {
            dragOffset = Vector2.zero;
            if (!IsInteractableNow) return;
            var cam = UIHierarchy.EventCamera(transform);
            if (m_HandleRect != null && Container(m_HandleRect) != null
                && RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, screen, cam))
            {
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, screen, cam, out var grip))
                    dragOffset = grip;
                return;
            }
            SetValueFromScreenPoint(screen, Vector2.zero);
        }

        internal override void PointerDrag(Vector2 screen)
        {
            if (!IsInteractableNow) return;
            SetValueFromScreenPoint(screen, dragOffset);
        }
    }
}
