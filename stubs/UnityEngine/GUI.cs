// Stand-in for Unity's immediate-mode GUI: styles and labels. Nothing is drawn.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }

        /// <summary>
        /// Copies only the normal text colour and the font size, unlike Unity, which copies every
        /// setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
        }

        public GUIStyleState normal { get; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
