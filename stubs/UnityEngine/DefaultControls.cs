// Stand-in for Unity's UnityEngine.UI.DefaultControls: the default Slider and Toggle hierarchies, with Unity's child names, sizes and anchors.
using System;

namespace UnityEngine.UI
{
    public static class DefaultControls
    {
        // The sprites the controls are made with. Nothing is drawn, so none is needed.
        public struct Resources
        {
        }

        const float ThinHeight = 20f, ElementWidth = 160f;
        static readonly Color32 TextColor = new Color32(50, 50, 50, 255);

        // A root with a RectTransform of the given size, on layer 0, not parented.
        static GameObject CreateRoot(string name, Vector2 size)
        {
            var root = new GameObject(name, typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = size;
            return root;
        }

        // A child with a RectTransform, under the parent, on the parent's layer.
        static GameObject CreateChild(string name, GameObject parent)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.layer = parent.layer;
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        static RectTransform Rect(GameObject go) { return (RectTransform)go.transform; }

        static void SetDefaultColorTransition(Selectable selectable)
        {
            var colors = selectable.colors;
            colors.highlightedColor = new Color32(245, 245, 245, 255);
            colors.pressedColor = new Color32(200, 200, 200, 255);
            colors.disabledColor = new Color32(200, 200, 200, 128);
            selectable.colors = colors;
        }

        /// <summary>
        /// The resources argument is ignored and no Image is given a sprite in this stub, unlike
        /// Unity, which sets the background, fill and knob sprites of the slider from it.
        /// </summary>
        public static GameObject CreateSlider(Resources resources)
        {
            var root = CreateRoot("Slider", new Vector2(ElementWidth, ThinHeight));
            var background = CreateChild("Background", root);
            var fillArea = CreateChild("Fill Area", root);
            var fill = CreateChild("Fill", fillArea);
            var handleArea = CreateChild("Handle Slide Area", root);
            var handle = CreateChild("Handle", handleArea);

            var backgroundImage = background.AddComponent<Image>();
            backgroundImage.type = Image.Type.Sliced;
            var backgroundRect = Rect(background);
            backgroundRect.anchorMin = new Vector2(0f, 0.25f);
            backgroundRect.anchorMax = new Vector2(1f, 0.75f);
            backgroundRect.sizeDelta = Vector2.zero;

            var fillAreaRect = Rect(fillArea);
            fillAreaRect.anchorMin = new Vector2(0f, 0.25f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRect.anchoredPosition = new Vector2(-5f, 0f);
            fillAreaRect.sizeDelta = new Vector2(-20f, 0f);

            var fillImage = fill.AddComponent<Image>();
            fillImage.type = Image.Type.Sliced;
            Rect(fill).sizeDelta = new Vector2(10f, 0f);

            var handleAreaRect = Rect(handleArea);
            handleAreaRect.sizeDelta = new Vector2(-20f, 0f);
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;

            var handleImage = handle.AddComponent<Image>();
            Rect(handle).sizeDelta = new Vector2(20f, 0f);

            var slider = root.AddComponent<Slider>();
            slider.fillRect = Rect(fill);
            slider.handleRect = Rect(handle);
            slider.targetGraphic = handleImage;
            SetDefaultColorTransition(slider);
            return root;
        }

        /// <summary>
        /// Here too the resources argument is ignored and neither Image gets a sprite, unlike
        /// Unity, which gives the background the standard sprite and the checkmark the checkmark
        /// sprite.
        /// </summary>
        public static GameObject CreateToggle(Resources resources)
        {
            var root = CreateRoot("Toggle", new Vector2(ElementWidth, ThinHeight));
            var background = CreateChild("Background", root);
            var checkmark = CreateChild("Checkmark", background);
            var label = CreateChild("Label", root);

            var toggle = root.AddComponent<Toggle>();
            toggle.isOn = true;

            var backgroundImage = background.AddComponent<Image>();
            backgroundImage.type = Image.Type.Sliced;
            var checkmarkImage = checkmark.AddComponent<Image>();

            var labelText = label.AddComponent<Text>();
            labelText.text = "Toggle";
            labelText.color = TextColor;
            labelText.font = UnityEngine.Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            toggle.graphic = checkmarkImage;
            toggle.targetGraphic = backgroundImage;
            toggle.ShowGraphic();
            SetDefaultColorTransition(toggle);

            var backgroundRect = Rect(background);
            backgroundRect.anchorMin = new Vector2(0f, 1f);
            backgroundRect.anchorMax = new Vector2(0f, 1f);
            backgroundRect.anchoredPosition = new Vector2(10f, -10f);
            backgroundRect.sizeDelta = new Vector2(ThinHeight, ThinHeight);

            var checkmarkRect = Rect(checkmark);
            checkmarkRect.anchorMin = new Vector2(0.5f, 0.5f);
            checkmarkRect.anchorMax = new Vector2(0.5f, 0.5f);
            checkmarkRect.anchoredPosition = Vector2.zero;
            checkmarkRect.sizeDelta = new Vector2(20f, 20f);

            var labelRect = Rect(label);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(23f, 1f);
            labelRect.offsetMax = new Vector2(-5f, -2f);
            return root;
        }
    }
}
