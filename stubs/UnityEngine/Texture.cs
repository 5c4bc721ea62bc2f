// Stand-in for Unity's Texture2D, RenderTexture and Sprite: pixel buffers kept on the CPU (row 0 at
// the bottom, as in Unity), ReadPixels from the active render texture, and sprite geometry that
// follows from rect, pivot and pixels per unit. The GPU is a device: nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class Texture2D : Object
    {
        int m_Width, m_Height;
        TextureFormat m_Format;
        Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
            m_Pixels = new Color32[width * height];
            // New textures start transparent black; a format without alpha reads alpha as 255.
            if (!HasAlpha) for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i].a = 255;
        }

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }

        internal bool HasAlpha { get { return m_Format != TextureFormat.RGB24; } }

        // The pixels left to right, bottom row first.
        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }

        // Uploads to the GPU in Unity; here the CPU copy is the texture.
        public void Apply() { }

        // Copies the source rectangle of RenderTexture.active (bottom-left origin) into this
        // texture with its lower-left corner at (destX, destY). Parts outside either are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from == null) return; // the screen: nothing was drawn there
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
            {
                int fy = sy + row, ty = destY + row;
                if (fy < 0 || fy >= from.height || ty < 0 || ty >= m_Height) continue;
                for (int col = 0; col < w; col++)
                {
                    int fx = sx + col, tx = destX + col;
                    if (fx < 0 || fx >= from.width || tx < 0 || tx >= m_Width) continue;
                    var pixel = from.pixels[fy * from.width + fx];
                    if (!HasAlpha) pixel.a = 255;
                    m_Pixels[ty * m_Width + tx] = pixel;
                }
            }
        }
    }

    public sealed class RenderTexture : Object
    {
        static RenderTexture s_Active;
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();

        int m_Width, m_Height, m_Depth;
        RenderTextureFormat m_Format;
        internal Color32[] pixels;

        RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            m_Depth = depth;
            m_Format = format;
            pixels = new Color32[m_Width * m_Height];
        }

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }

        // The render target that ReadPixels reads from; null is the screen.
        public static RenderTexture active { get { return s_Active; } set { s_Active = value; } }

        // A pooled texture of that size and format, or a new one.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                var pooled = s_Pool[i];
                if (IsNull(pooled)) { s_Pool.RemoveAt(i--); continue; }
                if (pooled.m_Width == width && pooled.m_Height == height && pooled.m_Depth == depthBuffer && pooled.m_Format == format)
                {
                    s_Pool.RemoveAt(i);
                    return pooled;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (IsNull(temp) || s_Pool.Contains(temp)) return;
            s_Pool.Add(temp);
        }

        // What Camera.Render leaves in its target: every pixel cleared to the colour.
        internal void Fill(Color color)
        {
            Color32 c = color;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }
    }

    public sealed class Sprite : Object
    {
        Rect m_Rect;
        Vector2 m_Pivot; // normalised 0..1 within the rect
        float m_PixelsPerUnit = 100f;

        Sprite() { }

        // pivot is normalised (0,0 bottom-left .. 1,1 top-right of the rect), as in Unity.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit };
        }

        // Local bounds: the rect in world units, centred away from the pivot; no depth.
        public Bounds bounds
        {
            get
            {
                float w = m_Rect.width / m_PixelsPerUnit, h = m_Rect.height / m_PixelsPerUnit;
                var center = new Vector3((0.5f - m_Pivot.x) * w, (0.5f - m_Pivot.y) * h, 0f);
                return new Bounds(center, new Vector3(w, h, 0f));
            }
        }

        public Rect rect { get { return m_Rect; } }

        // Left, bottom, right, top border sizes in pixels (used by sliced images): a sprite made
        // by Create has none.
        public Vector4 border { get { return Vector4.zero; } }
    }
}
