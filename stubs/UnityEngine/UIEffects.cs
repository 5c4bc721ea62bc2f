// Stand-in for Unity's UnityEngine.UI Mask, RectMask2D, Shadow, Outline and AspectRatioFitter: masks clip raycasts to their rect, effects keep their colour, the fitter lays out its rect.
using System;

namespace UnityEngine.UI
{
    public class Mask : MonoBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic { get { return m_ShowMaskGraphic; } set { m_ShowMaskGraphic = value; } }

        // While active and enabled, only points inside the mask's rect reach what is under it.
        internal bool Passes(Vector2 screen, Camera cam)
        {
            if (!isActiveAndEnabled) return true;
            var rect = transform as RectTransform;
            return rect == null || RectTransformUtility.RectangleContainsScreenPoint(rect, screen, cam);
        }
    }

    public class RectMask2D : MonoBehaviour
    {
        internal bool Passes(Vector2 screen, Camera cam)
        {
            if (!isActiveAndEnabled) return true;
            var rect = transform as RectTransform;
            return rect == null || RectTransformUtility.RectangleContainsScreenPoint(rect, screen, cam);
        }
    }

    public class Shadow : MonoBehaviour
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] internal Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] internal bool m_UseGraphicAlpha = true;

        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }
    }

    public class Outline : Shadow
    {
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode
        {
            get { return m_AspectMode; }
            set { if (m_AspectMode == value) return; m_AspectMode = value; SetDirty(); }
        }

        public float aspectRatio
        {
            get { return m_AspectRatio; }
            set { if (m_AspectRatio == value) return; m_AspectRatio = value; SetDirty(); }
        }

        void SetDirty()
        {
            if (isActiveAndEnabled) Apply();
        }

        void OnEnable() { Apply(); }

        // The parent may have changed size since the last frame.
        void Update() { Apply(); }

        internal void Apply()
        {
            var rect = transform as RectTransform;
            if (rect == null) return;
            float ratio = Mathf.Clamp(m_AspectRatio, 0.001f, 1000f);
            var parentSize = rect.parentTransform is RectTransform parent ? new Vector2(parent.rect.width, parent.rect.height) : Vector2.zero;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                {
                    float height = rect.rect.width / ratio;
                    var size = rect.sizeDelta;
                    size.y = height - parentSize.y * (rect.anchorMax.y - rect.anchorMin.y);
                    rect.sizeDelta = size;
                    break;
                }
                case AspectMode.HeightControlsWidth:
                {
                    float width = rect.rect.height * ratio;
                    var size = rect.sizeDelta;
                    size.x = width - parentSize.x * (rect.anchorMax.x - rect.anchorMin.x);
                    rect.sizeDelta = size;
                    break;
                }
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    // Stretched over the parent, then grown (envelope) or shrunk (fit) along one
                    // axis so the ratio holds.
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.anchoredPosition = Vector2.zero;
                    var size = Vector2.zero;
                    bool parentWider = parentSize.y * ratio < parentSize.x;
                    if (parentWider ^ (m_AspectMode == AspectMode.FitInParent))
                        size.y = parentSize.x / ratio - parentSize.y;
                    else
                        size.x = parentSize.y * ratio - parentSize.x;
                    rect.sizeDelta = size;
                    break;
                }
            }
        }
    }
}
