// Stand-in for Unity's UnityEngine.UI Graphic, Image and Text: colour, raycast target and layout state; nothing is drawn (no font renderer, so Text's preferred height is an estimate).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    // Lookups up the transform chain that the UI types share.
    internal static class UIHierarchy
    {
        // The topmost Canvas above the object (the one that decides the camera).
        internal static Canvas RootCanvas(Transform from)
        {
            Canvas found = null;
            for (var t = from; t != null; t = t.parentTransform)
                if (t.owner.GetComponentOfType(typeof(Canvas)) is Canvas canvas) found = canvas;
            return found;
        }

        // The camera that draws the canvas the object is on (null for an overlay canvas).
        internal static Camera EventCamera(Transform from)
        {
            var canvas = RootCanvas(from);
            return canvas != null ? canvas.DrawingCamera : null;
        }

        // The first component of type T, active and enabled, on the object or above it.
        internal static T FirstActiveUp<T>(Transform from) where T : Behaviour
        {
            for (var t = from; t != null; t = t.parentTransform)
                foreach (var component in t.owner.components)
                    if (component is T found && !found.destroyed && found.isActiveAndEnabled) return found;
            return null;
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public Color color { get { return m_Color; } set { m_Color = value; } }

        public bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1, Filled = 3 }

        public enum FillMethod { Horizontal = 0, Radial360 = 4 }

        public enum OriginHorizontal { Left = 0, Right = 1 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        // Drawing settings: nothing is drawn, so they are only kept.
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;

        // The estimate's glyph metrics, as fractions of the font size: there is no font renderer.
        internal const float GlyphWidth = 0.5f, LineHeight = 1.15f;

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get { return m_HorizontalOverflow; } set { m_HorizontalOverflow = value; } }
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;

        // The height the text needs at the rect's current width: the line count (after wrapping,
        // when it wraps) times the line height. An estimate from the font size alone.
        public float preferredHeight
        {
            get
            {
                int lines = LineCount();
                return lines * LineHeight * m_FontSize;
            }
        }

        static readonly Regex RichTag = new Regex(@"</?(b|i|size|color|material)(=[^<>]*)?>|<quad(\s[^<>]*)?/?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal string PlainText
        {
            get
            {
                // Rich text is on, as on a new Text: its tags take no room.
                string s = RichTag.Replace(m_Text ?? "", "");
                return s.Replace("\r\n", "\n").Replace('\r', '\n');
            }
        }

        internal int LineCount()
        {
            string plain = PlainText;
            if (plain.Length == 0 || m_FontSize <= 0) return 0;
            var rt = rectTransform;
            float width = rt != null ? rt.rect.width : 0f;
            bool wrap = m_HorizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
            int maxChars = wrap ? Math.Max(1, (int)Math.Floor(width / (GlyphWidth * m_FontSize) + 1e-4)) : int.MaxValue;
            int lines = 0;
            foreach (var paragraph in plain.Split('\n'))
                lines += wrap ? WrappedLines(paragraph, maxChars) : 1;
            return lines;
        }

        // Greedy word wrap at maxChars characters a line; a word longer than a line is broken.
        static int WrappedLines(string paragraph, int maxChars)
        {
            int lines = 1, column = 0;
            foreach (var word in paragraph.Split(' '))
            {
                int length = word.Length;
                if (column > 0)
                {
                    if (column + 1 + length <= maxChars) { column += 1 + length; continue; }
                    lines++;
                    column = 0;
                }
                while (length > maxChars) { lines++; length -= maxChars; }
                column = length;
            }
            return lines;
        }
    }
}
