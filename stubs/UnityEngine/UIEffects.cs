// Stand-in for Unity's UnityEngine.UI Mask, RectMask2D, Shadow, Outline and AspectRatioFitter: masks clip raycasts to their rect, effects keep their colour, the fitter lays out its rect.
using System;

namespace UnityEngine.UI
{
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;

        // While active and enabled, only points inside the mask's rect reach what is under it.
        internal static bool Passes(Behaviour mask, Vector2 screen, Camera cam)
        {
            if (!mask.isActiveAndEnabled) return true;
            var rect = mask.transform as RectTransform;
            return rect == null || RectTransformUtility.RectangleContainsScreenPoint(rect, screen, cam);
        }
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    public class Outline : Shadow
    {
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None = 0, EnvelopeParent = 4 }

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
                case AspectMode.EnvelopeParent:
                {
                    // Stretched over the parent, then grown along one axis so the ratio holds.
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.anchoredPosition = Vector2.zero;
                    var size = Vector2.zero;
                    bool parentWider = parentSize.y * ratio < parentSize.x;
                    if (parentWider)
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
