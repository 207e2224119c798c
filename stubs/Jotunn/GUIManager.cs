// Stand-in for the modding library's GUI manager: a front canvas, input blocking, fonts, colours
// and factories for panels, texts, buttons, input fields and scrollbar styling.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject _front;
        private static int _blockCount;
        private Font _averia, _norse;
        private Sprite _panel, _button, _field, _barBack, _barHandle;

        // The canvas root for custom windows, made when first asked for.
        public static GameObject CustomGUIFront
            => _front != null ? _front : (_front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas)));

        // Each BlockInput(true) is undone by one BlockInput(false). Plumbing: IsInputBlocked.
        public static void BlockInput(bool block) => _blockCount = Mathf.Max(0, _blockCount + (block ? 1 : -1));
        public static bool IsInputBlocked => _blockCount > 0;

        /// <summary>
        /// A Font made with only a name carries no glyph data. The library itself hands out the
        /// game's loaded fonts, and so does NorseBold below.
        /// </summary>
        public Font AveriaSerifBold => _averia != null ? _averia : (_averia = new Font { name = "AveriaSerifLibre-Bold" });
        public Font NorseBold => _norse != null ? _norse : (_norse = new Font { name = "Norse-Bold" });
        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.988f, 0.878f, 0.706f, 1f);

        public DefaultControls.Resources ValheimControlResources => new DefaultControls.Resources
        {
            standard = GetSprite(ref _button, "button"),
            background = GetSprite(ref _barBack, "scrollbar_background"),
            inputField = GetSprite(ref _field, "text_field"),
            knob = GetSprite(ref _barHandle, "scrollbar_handle"),
        };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // Dragging is not simulated.
            GameObject panel = Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)),
                parent, anchorMin, anchorMax, position, width, height);
            Image image = panel.GetComponent<Image>();
            image.sprite = GetSprite(ref _panel, "woodpanel");
            image.type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Place(new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text)),
                parent, anchorMin, anchorMax, position, width, height);
            Text label = go.GetComponent<Text>();
            ApplyTextStyle(label, font, color, fontSize, outline);
            label.text = text;
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        // An Image and Button with a centred child Text filling it.
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Place(new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button)),
                parent, anchorMin, anchorMax, position, width, height);
            Image image = go.GetComponent<Image>();
            image.sprite = GetSprite(ref _button, "button");
            image.type = Image.Type.Sliced;
            go.GetComponent<Button>().targetGraphic = image;
            Text label = Child(go, "Text").AddComponent<Text>();
            ApplyTextStyle(label, AveriaSerifBold, ValheimOrange, 16, true);
            label.alignment = TextAnchor.MiddleCenter;
            label.text = text;
            return go;
        }

        // An InputField with "Placeholder" and "Text" children.
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "text...",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = Place(new GameObject("InputField", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(InputField)),
                parent, anchorMin, anchorMax, position, width, height);
            Image image = go.GetComponent<Image>();
            image.sprite = GetSprite(ref _field, "text_field");
            image.type = Image.Type.Sliced;
            Text placeholder = Child(go, "Placeholder").AddComponent<Text>();
            ApplyTextStyle(placeholder, AveriaSerifBold, new Color(0.6f, 0.6f, 0.6f, 1f), fontSize, false);
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.text = placeholderText;
            Text text = Child(go, "Text").AddComponent<Text>();
            ApplyTextStyle(text, AveriaSerifBold, Color.white, fontSize, false);
            InputField field = go.GetComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            Image back = scrollbar.GetComponent<Image>();
            if (back != null) { back.sprite = GetSprite(ref _barBack, "scrollbar_background"); back.color = new Color(0f, 0f, 0f, 0.5f); }
            if (scrollbar.targetGraphic is Image handle) { handle.sprite = GetSprite(ref _barHandle, "scrollbar_handle"); handle.color = ValheimOrange; }
        }

        // Outlines are not drawn, so outline only names the caller's wish.
        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize = 16, bool outline = true)
        {
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
        }

        private static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return go;
        }

        // A child stretched over its parent.
        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            child.transform.SetParent(parent.transform, false);
            var rect = (RectTransform)child.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return child;
        }

        /// <summary>
        /// Every sprite here is a blank 4 by 4 texture, made on first use and cached in the field
        /// passed by ref. The library instead serves the game's own UI sprites, so nothing drawn
        /// with these looks like the game.
        /// </summary>
        private static Sprite GetSprite(ref Sprite sprite, string name)
        {
            if (sprite != null) return sprite;
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
