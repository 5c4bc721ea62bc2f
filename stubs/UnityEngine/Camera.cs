// Stand-in for Unity's Camera (perspective and orthographic projections, rays, Camera.main and a
// Render that only clears its target: nothing is drawn), Canvas, CanvasScaler and the render mode.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1 }

    public sealed class Camera : Behaviour
    {
        [SerializeField] CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_Near = 0.3f;
        [SerializeField] float m_Far = 1000f;
        [SerializeField] float m_Aspect = -1f;
        [SerializeField] RenderTexture m_Target;

        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }
        public Color backgroundColor { get { return m_BackgroundColor; } set { m_BackgroundColor = value; } }
        public bool orthographic { get { return m_Orthographic; } set { m_Orthographic = value; } }
        public float orthographicSize { get { return m_OrthographicSize; } set { m_OrthographicSize = value; } }
        public float nearClipPlane { get { return m_Near; } set { m_Near = value; } }
        public float farClipPlane { get { return m_Far; } set { m_Far = value; } }
        public RenderTexture targetTexture { get { return m_Target; } set { m_Target = value; } }

        // The aspect follows the target's pixels until it is set.
        public float aspect
        {
            get { return m_Aspect > 0 ? m_Aspect : pixelWidthInternal / pixelHeightInternal; }
            set { m_Aspect = value; }
        }

        // Ends the effect of setting aspect: it follows the target's pixels again.
        public void ResetAspect() { m_Aspect = -1f; }

        internal float pixelWidthInternal { get { return m_Target != null ? m_Target.width : Screen.width; } }
        internal float pixelHeightInternal { get { return m_Target != null ? m_Target.height : Screen.height; } }

        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.All)
                {
                    if (go.destroyed || go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                    if (go.GetComponentOfType(typeof(Camera)) is Camera camera && camera.enabled) return camera;
                }
                return null;
            }
        }

        float HalfHeight(float depth)
        {
            return m_Orthographic ? m_OrthographicSize : depth * (float)Math.Tan(m_FieldOfView * Mathf.Deg2Rad / 2);
        }

        internal float WorldHeightAt(float depth) { return 2f * HalfHeight(depth); }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = transform;
            var local = Quaternion.Rotate(Quaternion.Inverse(view.rotation), position - view.position);
            float halfHeight = HalfHeight(local.z), halfWidth = halfHeight * aspect;
            if (halfHeight == 0) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / halfWidth * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidthInternal, v.y * pixelHeightInternal, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            var view = transform;
            Vector3 right = view.right, up = view.up, forward = view.forward;
            float sx = (position.x - 0.5f) * 2f, sy = (position.y - 0.5f) * 2f;
            if (m_Orthographic)
            {
                var origin = view.position + right * (sx * m_OrthographicSize * aspect) + up * (sy * m_OrthographicSize) + forward * m_Near;
                return new Ray(origin, forward);
            }
            var through = forward + right * (sx * HalfHeight(1f) * aspect) + up * (sy * HalfHeight(1f));
            return new Ray(view.position + through * m_Near, through);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(new Vector3(pos.x / pixelWidthInternal, pos.y / pixelHeightInternal, pos.z));
        }

        // Rendering is a device: the target is cleared to the background colour and nothing drawn.
        public void Render()
        {
            if (m_Target != null) m_Target.Fill(m_BackgroundColor);
        }
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100f;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] int m_SortingOrder;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public Camera worldCamera { get { return m_Camera; } set { m_Camera = value; } }
        public float planeDistance { get { return m_PlaneDistance; } set { m_PlaneDistance = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }

        // The CanvasScaler, when there is one, sets the factor from the screen.
        public float scaleFactor
        {
            // Unity's Canvas.scaleFactor can also be set, but this stub has no setter, so
            // m_ScaleFactor stays 1 unless an enabled CanvasScaler supplies the factor.
            get
            {
                var scaler = owner.GetComponentOfType(typeof(UI.CanvasScaler)) as UI.CanvasScaler;
                return scaler != null && scaler.enabled ? scaler.Factor(PixelSize) : m_ScaleFactor;
            }
        }

        internal Camera DrawingCamera { get { return m_RenderMode == RenderMode.ScreenSpaceCamera ? m_Camera : null; } }

        internal Vector2 PixelSize
        {
            get
            {
                var camera = DrawingCamera;
                return camera != null ? new Vector2(camera.pixelWidthInternal, camera.pixelHeightInternal)
                    : new Vector2(Screen.width, Screen.height);
            }
        }

        internal Vector2 RectSize { get { return PixelSize / scaleFactor; } }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
        public ScreenMatchMode screenMatchMode { get { return m_ScreenMatchMode; } set { m_ScreenMatchMode = value; } }

        internal float Factor(Vector2 screen)
        {
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize) return m_ScaleFactor;
            float w = screen.x / m_ReferenceResolution.x, h = screen.y / m_ReferenceResolution.y;
            // This stub handles only Expand and a match of 0. Unity also has a Shrink mode and a
            // match slider that blends width and height. For example, with the 800 x 600 reference
            // and a 1280 x 720 screen, width matching gives 1.6, and Expand gives min(1.6, 1.2) =
            // 1.2.
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(w, h);
                default: return w; // matching the width (match 0)
            }
        }
    }
}
