using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The font house. The interface fonts are loaded from Resources so Cyrillic captions
    /// and buttons render; when one is missing, the built-in LegacyRuntime font is used.
    /// </summary>
    public static class GameFonts
    {
        private static Font body, bold, heading;
        /// <summary>
        /// Each font loads lazily on first use. Unity's null check also reloads a font that has
        /// been destroyed.
        /// </summary>
        public static Font Body { get { return body != null ? body : (body = Load("Fonts/Nunito-Regular")); } }
        public static Font Bold { get { return bold != null ? bold : (bold = Load("Fonts/Nunito-Bold")); } }
        public static Font Heading { get { return heading != null ? heading : (heading = Load("Fonts/Lora-Bold")); } }

        private static Font Load(string path)
        {
            var f = Resources.Load<Font>(path);
            // Any missing font falls back to the built-in one instead of returning null.
            return f != null ? f : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Gives a Text one of these fonts, keeping the size, anchor and colour it was
        /// laid out with. Large bold headers take Lora.
        /// </summary>
        public static void Restyle(Text text)
        {
            if (text == null) return;
            // BoldAndItalic counts as both bold and italic.
            bool headline = text.fontStyle == FontStyle.Bold || text.fontStyle == FontStyle.BoldAndItalic;
            bool italic = text.fontStyle == FontStyle.Italic || text.fontStyle == FontStyle.BoldAndItalic;
            // The heading font is used only at large sizes; smaller bold text takes Nunito Bold.
            if (headline && text.fontSize >= 22) text.font = Heading;
            else text.font = headline ? Bold : Body;
            // The weight is now carried by the font itself, so only italic is kept as a style.
            text.fontStyle = italic ? FontStyle.Italic : FontStyle.Normal;
            // Let text overflow vertically so a second line is never clipped.
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// A hairline of accent around a plate, built as four thin strips parented to it.
        /// </summary>
        public static void Frame(RectTransform plate, Color tint, float width = 1.5f)
        {
            // Strip anchors: top edge, bottom edge, left edge, right edge.
            Vector2[] low = { new Vector2(0f, 1f), Vector2.zero, Vector2.zero, new Vector2(1f, 0f) };
            // low and high are paired by index: top, bottom, left, then right edge.
            Vector2[] high = { Vector2.one, new Vector2(1f, 0f), new Vector2(0f, 1f), Vector2.one };
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("Frame", typeof(RectTransform), typeof(Image)) { layer = Layer.UI };
                go.transform.SetParent(plate, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = low[i];
                rt.anchorMax = high[i];
                bool horizontal = i < 2;
                // Zero along the stretched axis makes a strip span the whole edge. The default
                // centre pivot lets it straddle the edge line.
                rt.sizeDelta = horizontal ? new Vector2(0f, width) : new Vector2(width, 0f);
                rt.anchoredPosition = Vector2.zero;
                var image = go.GetComponent<Image>();
                image.color = tint;
                // The frame must not swallow clicks meant for the plate.
                image.raycastTarget = false;
            }
        }

        public static void RestyleAll()
        {
            // Inactive objects are included so hidden screens are restyled too.
            foreach (var t in Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Restyle(t);
        }
    }
}
