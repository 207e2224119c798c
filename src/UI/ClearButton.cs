/*
 * Two small UI helpers. ClearButton puts an X child button on an InputField, drawing its sprite
 * once in code and sharing it between fields. It pulls in the text and placeholder so they stop
 * short of the button, and attaches a per-field Sync component that polls each frame to show the
 * button only while the field holds text. PortalKeyHint, on each call to Tick while the large map
 * is open, clones the map's RemovePin hint once per portal action. It shows or hides each clone by
 * its condition and rebuilds a clone's label and key boxes when its binding or label text changes.
 * It forces a layout pass whenever anything changed, and forgets the clones once the map UI that
 * held them has been destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PortalNetwork.Core;
using PortalNetwork.Map;
using UnityEngine;
using UnityEngine.UI;
using InputField = UnityEngine.UI.InputField;

namespace PortalNetwork.UI
{
    /// <summary>
    /// An X button over the right end of an input field, shown while the field
    /// holds text, which clears it.
    /// </summary>
    internal static class ClearButton
    {
        /// <summary>
        /// Size and Margin both place the button and shrink the text area, so changing either keeps
        /// the two in step.
        /// </summary>
        private const float Size = 22f;
        private const float Margin = 4f;
        private static readonly Color Colour = new Color(0.85f, 0.2f, 0.15f);
        /// <summary>
        /// Built on first use and shared by every clear button; HideAndDontSave keeps it from being
        /// unloaded with a scene.
        /// </summary>
        private static Sprite _sprite;

        /// <summary>
        /// Idempotent: call whenever the field's contents may have been rebuilt.
        /// </summary>
        internal static void Add(InputField field)
        {
            // The child name is the idempotency marker and must match the name given below.
            // Without this guard each call would also shrink the text offsets again.
            if (field == null || field.transform.Find("PortalNetwork_Clear") != null) return;
            GameObject go = new GameObject("PortalNetwork_Clear",
                typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(field.transform, false);
            // Anchor and pivot both sit at the right middle, so the -Margin offset puts the
            // button's right edge 4 units inside the field, vertically centred.
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(Size, Size);
            rt.anchoredPosition = new Vector2(-Margin, 0f);
            Image image = go.GetComponent<Image>();
            image.sprite = Sprite();
            image.color = Colour;
            image.preserveAspect = true;
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // With navigation off, keyboard or gamepad movement never lands on the button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Deactivating takes the field out of edit mode after clearing. The Sync component
            // then hides the button on its next Update.
            button.onClick.AddListener(() => { field.text = ""; field.DeactivateInputField(); });
            // Pulling each right offset in by Size + Margin, 26 units, keeps typed and placeholder
            // text from running under the X.
            foreach (Graphic g in new[] { field.textComponent, field.placeholder })
            {
                if (g != null)
                {
                    RectTransform trt = g.rectTransform;
                    trt.offsetMax = new Vector2(trt.offsetMax.x - Size - Margin, trt.offsetMax.y);
                }
            }
            // Added to the field's own object, so the poller lives and dies with the field.
            Sync sync = field.gameObject.AddComponent<Sync>();
            sync.Field = field;
            sync.Cross = go;
            // Sets the first visibility now, so the button is right before the first Update.
            go.SetActive(field.text.Length > 0);
        }

        private static Sprite Sprite()
        {
            if (_sprite != null) return _sprite;
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Samples at pixel centres. onX is the perpendicular distance to the diagonal
                    // i = j, and onX2 the distance to i + j = 32.
                    float i = x + 0.5f;
                    float j = y + 0.5f;
                    // Limits the arms to the square 6 to 26, leaving a 6-pixel empty border.
                    bool inBox = i >= 6 && i <= 26 && j >= 6 && j <= 26;
                    float onX = Mathf.Abs(i - j) / Mathf.Sqrt(2f);
                    float onX2 = Mathf.Abs(i + j - 32) / Mathf.Sqrt(2f);
                    // Full alpha within 2.1 pixels of either diagonal, fading to zero at 3.1,
                    // which gives an antialiased X. For pixel (20,16), the centre is (20.5,16.5):
                    // onX = 4/√2 ≈ 2.83 and onX2 = 5/√2 ≈ 3.54. Coverage is then 3.1 − 2.83 ≈
                    // 0.27, or alpha 68 after truncation.
                    float coverage = inBox
                        ? Mathf.Clamp01(3.1f - Mathf.Min(onX, onX2))
                        : 0f;
                    // Colour is white so that Image.color tints it and alpha alone carries the
                    // shape. The index is row-major from the bottom row, as SetPixels32 expects.
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(coverage * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            _sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }

        /// <summary>
        /// Polling catches every change of text, including text set from code, which raises no
        /// click.
        /// </summary>
        private sealed class Sync : MonoBehaviour
        {
            public InputField Field;
            public GameObject Cross;

            private void Update()
            {
                bool show = Field != null && Field.text.Length > 0;
                // SetActive is called only when the state actually differs.
                if (Cross != null && Cross.activeSelf != show) Cross.SetActive(show);
            }
        }
    }

    /// <summary>
    /// Portal key hints added to the large map's keyboard hints, each a copy of
    /// the vanilla RemovePin hint, with one key box per key of its binding.
    /// </summary>
    internal static class PortalKeyHint
    {
        private static readonly System.Text.RegularExpressions.Regex WordBreak =
            new System.Text.RegularExpressions.Regex("(?<=[a-z0-9])(?=[A-Z])");
        /// <summary>
        /// RectOffset order: left 8, right 8, top 4, bottom 4.
        /// </summary>
        private static readonly Vector4 KeyBoxPadding = new Vector4(8f, 8f, 4f, 4f);
        private const float KeyBoxMinWidth = 30f;
        /// <summary>
        /// The order here is the order the clones are appended in. Hints[0] also stands for whether
        /// clones exist, since Create makes them all together. Labels are localization tokens
        /// resolved in BuildContents.
        /// </summary>
        private static readonly Hint[] Hints =
        {
            new Hint("PortalNetwork_TogglePortalIcons",
                () => PortalNetworkPlugin._toggleKey,
                () => "$portalnetwork_toggle_icons_hint",
                () => !PortalMapPicker.IsActive),
            new Hint("PortalNetwork_TravelHome",
                () => PortalNetworkPlugin._travelHomeKey,
                () => "$portalnetwork_travel_home_hint",
                () => PortalMapPicker.CanTravelHome),
            new Hint("PortalNetwork_GoBack",
                () => PortalNetworkPlugin._goBackKey,
                () => "$portalnetwork_go_back_hint",
                () => PortalMapPicker.CanGoBack),
            new Hint("PortalNetwork_SetHome",
                () => PortalNetworkPlugin._setHomeKey,
                () => PortalMapPicker.AtHome ? "$portalnetwork_remove_home_hint" : "$portalnetwork_set_home_hint",
                () => PortalMapPicker.CanSetHome)
        };
        private static Sprite _keySprite;
        /// <summary>
        /// The keyboard hints whose vanilla layout was not as expected, so Tick neither retries nor
        /// logs again for them; a new map UI is checked afresh.
        /// </summary>
        private static Transform _failed;

        private sealed class Hint
        {
            public readonly string Name;
            public readonly Func<KeyBinding> Key;
            public readonly Func<string> Label;
            public readonly Func<bool> Show;
            /// <summary>
            /// Item is the clone. BuiltFor is the BuildKey its contents were made for, and null
            /// forces a rebuild.
            /// </summary>
            public GameObject Item;
            public string BuiltFor;

            public Hint(string name, Func<KeyBinding> key, Func<string> label, Func<bool> show)
            {
                Name = name;
                Key = key;
                Label = label;
                Show = show;
            }
        }

        internal static void Tick()
        {
            if (!Minimap.IsOpen())
            {
                // A reference that is set but compares equal to null under Unity's rules means the
                // clones were destroyed with the map UI. Reset then lets fresh ones be made under
                // the new hierarchy. This is checked only while the map is closed.
                if (!ReferenceEquals(Hints[0].Item, null) && Hints[0].Item == null) Reset();
                return;
            }
            Transform keyboardHints = Minimap.instance.m_largeRoot != null
                ? Minimap.instance.m_largeRoot.transform.Find("KeyHints/keyboard_hints") : null;
            // Nothing is created or toggled while the keyboard hints are missing or hidden.
            if (keyboardHints == null || !keyboardHints.gameObject.activeInHierarchy) return;
            if (Hints[0].Item == null && (_failed == keyboardHints || !Create(keyboardHints))) return;
            bool rebuild = false;
            foreach (Hint hint in Hints)
            {
                bool show = hint.Show();
                // A visibility change alters the hint list's size, so the layout must be rebuilt.
                if (hint.Item.activeSelf != show)
                {
                    hint.Item.SetActive(show);
                    rebuild = true;
                }
                // Contents are rebuilt only while a hint is shown. A remapped key or a flipped
                // AtHome changes BuildKey and so triggers this.
                if (show && hint.BuiltFor != BuildKey(hint))
                {
                    BuildContents(hint);
                    rebuild = true;
                }
            }
            // Forces the layout groups to recompute now, so added, removed or resized items are
            // placed correctly at once.
            if (rebuild) LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)keyboardHints);
        }

        private static bool Create(Transform keyboardHints)
        {
            Transform source = keyboardHints.Find("RemovePin");
            // Needs RemovePin and its Label child, since BuildContents uses the label as the
            // template for all text.
            if (source == null || source.Find("Label") == null)
            {
                _failed = keyboardHints;
                PortalNetworkPlugin._log.LogWarning(
                    "Vanilla map key hints layout not as expected, not adding the portal key hints.");
                return false;
            }
            foreach (Hint hint in Hints)
            {
                hint.Item = UnityEngine.Object.Instantiate(source.gameObject, keyboardHints, false);
                hint.Item.name = hint.Name;
                // Clones start hidden with no contents key, so the next Tick shows and builds
                // those whose condition holds.
                hint.Item.SetActive(false);
                hint.BuiltFor = null;
            }
            return true;
        }

        private static string BuildKey(Hint hint)
        {
            // The label is part of the key, so changing only the label text also rebuilds. A null
            // binding leaves the part before the bar empty.
            return hint.Key()?.ToString() + "|" + hint.Label();
        }

        /// <summary>
        /// One key box per key of the binding (via HintKeys), with a plus between
        /// them, rebuilt whenever the binding or label changes.
        /// </summary>
        private static void BuildContents(Hint hint)
        {
            KeyBinding binding = hint.Key();
            // Children are removed in reverse so indices stay valid. DestroyImmediate keeps them
            // out of the layout rebuild done later in the same Tick.
            hint.BuiltFor = BuildKey(hint);
            Transform item = hint.Item.transform;
            Transform labelTemplate = item.Find("Label");
            for (int i = item.childCount - 1; i >= 0; i--)
            {
                Transform child = item.GetChild(i);
                if (child != labelTemplate) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            labelTemplate.GetComponent<TMPro.TextMeshProUGUI>().text =
                PortalNetworkLocalization.Localize(hint.Label());
            List<string> keys = binding.HintKeys().ToList();
            // Places a "+" between key boxes, so two keys give: key box, +, key box after the
            // label.
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) AddPlus(labelTemplate, item);
                AddKey(labelTemplate, item, keys[i]);
            }
        }

        private static void AddPlus(Transform labelTemplate, Transform parent)
        {
            // Cloned from the label so the plus shares its font and style.
            GameObject plus = UnityEngine.Object.Instantiate(labelTemplate.gameObject, parent, false);
            plus.name = "Plus";
            plus.GetComponent<TMPro.TextMeshProUGUI>().text = "+";
        }

        private static void AddKey(Transform labelTemplate, Transform parent, string key)
        {
            // The padded horizontal group and the preferred-size fitter make the box hug its text,
            // and the LayoutElement keeps it at least 30 wide.
            GameObject go = new GameObject("key_bkg",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            Sprite sprite = FindKeySprite();
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            // Without the sprite the box shows as bare text rather than a blank image.
            image.enabled = sprite != null;
            HorizontalLayoutGroup hlg = go.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset((int)KeyBoxPadding.x, (int)KeyBoxPadding.y,
                (int)KeyBoxPadding.z, (int)KeyBoxPadding.w);
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            ContentSizeFitter csf = go.GetComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            go.GetComponent<LayoutElement>().minWidth = KeyBoxMinWidth;
            GameObject keyText = UnityEngine.Object.Instantiate(labelTemplate.gameObject, go.transform, false);
            keyText.name = "Key";
            ContentSizeFitter inner = keyText.GetComponent<ContentSizeFitter>();
            // The box's layout group sizes this child, so a size fitter copied over from the label
            // would fight it.
            if (inner != null) UnityEngine.Object.DestroyImmediate(inner);
            TMPro.TextMeshProUGUI text = keyText.GetComponent<TMPro.TextMeshProUGUI>();
            text.text = key;
            text.fontStyle = TMPro.FontStyles.Bold;
            text.alignment = TMPro.TextAlignmentOptions.Center;
        }

        private static Sprite FindKeySprite()
        {
            if (_keySprite == null)
            {
                // Scans every loaded sprite. A miss stays null, so the search repeats on the next
                // key box.
                _keySprite = Resources.FindObjectsOfTypeAll<Sprite>()
                    .FirstOrDefault(s => s.name == "key_base");
            }
            return _keySprite;
        }

        private static void Reset()
        {
            // Only drops references; the objects are already destroyed when this runs. Clearing
            // _failed lets the layout check run again on the next map.
            foreach (Hint hint in Hints)
            {
                hint.Item = null;
                hint.BuiltFor = null;
            }
            _failed = null;
        }
    }
}
