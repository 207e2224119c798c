/*
 * Adds rows to the large map's keyboard hint bar: the first time Tick sees that bar, it clones the
 * vanilla RemovePin hint once per Hints entry and then reuses those copies. On every later call,
 * each copy is shown or hidden by its Show delegate. A visible copy's key boxes and label are
 * rebuilt whenever its key-and-label string differs from the one it was built for. Reset drops the
 * copies when the map has been recreated, and a layout mismatch sets _failed, which stops further
 * attempts.
 */
namespace PortalNetwork.UI;

using System.Linq;
using BepInEx.Configuration;
using PortalNetwork.Map;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Adds to the vanilla keybinding hints at the bottom of the map screen: each entry gets its own copy of the RemovePin hint,
// with its own key boxes and label.
internal static class PortalKeyHint
{
    /// <summary>
    /// Key, Label and Show are delegates evaluated on every Tick, so config edits and map picker
    /// state appear without rebuilding the copy. Item is null until Create runs.
    /// </summary>
    private sealed class Hint
    {
        public readonly string Name;
        public readonly System.Func<KeyboardShortcut> Key;
        public readonly System.Func<string> Label;
        public readonly System.Func<bool> Show;
        public GameObject? Item;
        // The key and label the copy was built for, to know when to rebuild it.
        public string? BuiltFor;

        public Hint(string name, System.Func<KeyboardShortcut> key, System.Func<string> label, System.Func<bool> show)
        {
            Name = name;
            Key = key;
            Label = label;
            Show = show;
        }
    }

    /// <summary>
    /// Matches the empty spot between a lowercase letter or digit and an uppercase letter, so
    /// replacing it with a space turns "PageUp" into "Page Up".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WordBreak = new(@"(?<=[a-z0-9])(?=[A-Z])");
    /// <summary>
    /// Components are cast to int and passed to RectOffset in the left, right, top, bottom order
    /// that its constructor takes.
    /// </summary>
    private static readonly Vector4 KeyBoxPadding = new(8f, 8f, 4f, 4f); // Left, right, top, bottom

    // Room the key box asks for at least.
    private const float KeyBoxMinWidth = 30f;

    /// <summary>
    /// Hints[0].Item stands for all the copies: Tick and Create treat them as existing or missing
    /// together. Create clones in this order, so the rows keep it among their siblings.
    /// </summary>
    private static readonly Hint[] Hints = new[]
    {
        new Hint("PortalNetwork_TogglePortalIcons", () => PortalNetworkPlugin._toggleKey.Value,
            () => "$portalnetwork_toggle_icons_hint", () => !PortalMapPicker.IsActive),
        new Hint("PortalNetwork_TravelHome", () => PortalNetworkPlugin._travelHomeKey.Value,
            () => "$portalnetwork_travel_home_hint", () => PortalMapPicker.CanTravelHome),
        new Hint("PortalNetwork_GoBack", () => PortalNetworkPlugin._goBackKey.Value,
            () => "$portalnetwork_go_back_hint", () => PortalMapPicker.CanGoBack),
        new Hint("PortalNetwork_SetHome", () => PortalNetworkPlugin._setHomeKey.Value,
            () => PortalMapPicker.AtHome ? "$portalnetwork_remove_home_hint" : "$portalnetwork_set_home_hint",
            () => PortalMapPicker.CanSetHome),
    };

    /// <summary>
    /// Only Reset clears this, so a mismatched layout is tried and warned about only once per map.
    /// </summary>
    private static bool _failed;
    private static Sprite? _keySprite;

    internal static void Tick()
    {
        // "is not null" tests the reference while Unity's == also reports destroyed objects as
        // null, so this pair is true only for a copy that was destroyed.
        if (!Minimap.IsOpen())
        {
            // The map was recreated while they were added (a big map scaling change rebuilds it), orphaning the copies on the
            // old map.
            if (Hints[0].Item is not null && Hints[0].Item == null) Reset();
            return;
        }
        var kb = Minimap.instance.m_largeRoot != null
            ? Minimap.instance.m_largeRoot.transform.Find("KeyHints/keyboard_hints") : null;
        // Copies are created only under a row that exists and is visible.
        if (kb == null || !kb.gameObject.activeInHierarchy) return;

        // Create either fills every Item or sets _failed, so past this line every Item is set.
        if (Hints[0].Item == null && (_failed || !Create(kb))) return;

        // Toggling an active object leaves the layout's cached size stale, so the copies would stack on the first row.
        var changed = false;
        foreach (var hint in Hints)
        {
            var show = hint.Show();
            if (hint.Item!.activeSelf != show)
            {
                hint.Item.SetActive(show);
                changed = true;
            }
            // Hidden copies are skipped, so a stale one is rebuilt when it next shows. Set home's
            // label switches when AtHome changes, which alters the string and forces a rebuild.
            if (show && hint.BuiltFor != BuildKey(hint))
            {
                BuildContents(hint);
                changed = true;
            }
        }
        if (changed) LayoutRebuilder.ForceRebuildLayoutImmediate(kb as RectTransform);
    }

    // One copy of the vanilla hint for each entry, each with just its own key box and label.
    private static bool Create(Transform keyboardHints)
    {
        var source = keyboardHints.Find("RemovePin");
        // Both the RemovePin row and its Label child are needed: the row is cloned, and the label
        // serves as the template for the text.
        if (source == null || source.Find("Label") == null)
        {
            _failed = true;
            PortalNetworkPlugin._log.LogWarning("Vanilla map key hints layout not as expected, not adding the portal key hints.");
            return false;
        }

        foreach (var hint in Hints)
        {
            // Clones start inactive with no BuiltFor, so Tick decides visibility and builds the
            // contents on its first pass.
            hint.Item = Object.Instantiate(source.gameObject, keyboardHints, false);
            hint.Item.name = hint.Name;
            hint.Item.SetActive(false);
            hint.BuiltFor = null;
        }
        return true;
    }

    /// <summary>
    /// Any change to either the shortcut or the label token gives a different string, which is how
    /// Tick detects a needed rebuild.
    /// </summary>
    private static string BuildKey(Hint hint) => hint.Key().ToString() + "|" + hint.Label();

    // The copy's vanilla key box is swapped for one box per key, each a copy of the game's key box sprite with its key
    // name over it, joined by plus signs, so each combination reads from the boxes alone.
    private static void BuildContents(Hint hint)
    {
        var shortcut = hint.Key();
        hint.BuiltFor = BuildKey(hint);
        var row = hint.Item!.transform;
        var label = row.Find("Label");
        // Runs backwards because destroying children shifts later indices. DestroyImmediate
        // removes them at once, so the layout rebuild counts only the new boxes, which are
        // appended after the kept label.
        for (var i = row.childCount - 1; i >= 0; i--)
        {
            var child = row.GetChild(i);
            if (child != label) Object.DestroyImmediate(child.gameObject);
        }
        label.GetComponent<TextMeshProUGUI>().text = Core.PortalNetworkLocalization.Localize(hint.Label());

        // Modifiers come first: Left Alt plus H gives "Left Alt", then a plus sign, then "H".
        var names = shortcut.Modifiers.Select(KeyName).ToList();
        names.Add(KeyName(shortcut.MainKey));
        for (var i = 0; i < names.Count; i++)
        {
            if (i > 0) AddPlus(label, row);
            AddKey(label, row, names[i]);
        }
    }

    private static void AddPlus(Transform labelTemplate, Transform parent)
    {
        // Cloned from the label so the plus sign uses the same font and style.
        var plus = Object.Instantiate(labelTemplate.gameObject, parent, false);
        plus.name = "Plus";
        plus.GetComponent<TextMeshProUGUI>().text = "+";
    }

    private static void AddKey(Transform labelTemplate, Transform parent, string key)
    {
        var box = new GameObject("key_bkg", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
            typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
        box.transform.SetParent(parent, false);

        var sprite = FindKeySprite();
        var image = box.GetComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        // Without the sprite the box has no background, but its text still shows.
        image.enabled = sprite != null;

        // The layout group and fitter size the box to its text plus padding, and the minimum width
        // keeps one-letter keys from looking narrow.
        var layout = box.GetComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset((int)KeyBoxPadding.x, (int)KeyBoxPadding.y, (int)KeyBoxPadding.z, (int)KeyBoxPadding.w);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        var fitter = box.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        box.GetComponent<LayoutElement>().minWidth = KeyBoxMinWidth;

        var keyLabel = Object.Instantiate(labelTemplate.gameObject, box.transform, false);
        keyLabel.name = "Key";
        // The copy sizes the box, so a fitter of its own on it would fight that.
        var copiedFitter = keyLabel.GetComponent<ContentSizeFitter>();
        if (copiedFitter != null) Object.DestroyImmediate(copiedFitter);
        var text = keyLabel.GetComponent<TextMeshProUGUI>();
        text.text = key;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
    }

    private static Sprite? FindKeySprite()
    {
        if (_keySprite == null)
            _keySprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == "key_base");
        return _keySprite;
    }

    private static string KeyName(KeyCode key)
    {
        var name = key.ToString();
        // Shortened to the vanilla names ("1" rather than "Alpha1", "Ctrl" rather than "Control"), everything else keeps its
        // key name, with its words split up for a player-facing name.
        if (name.StartsWith("Alpha", System.StringComparison.Ordinal)) return name.Substring(5);
        if (name.StartsWith("Keypad", System.StringComparison.Ordinal)) return "Num " + name.Substring(6);
        // LeftControl becomes "LeftCtrl" here and "Left Ctrl" after the split.
        name = name.Replace("Control", "Ctrl");
        return WordBreak.Replace(name, " ");
    }

    private static void Reset()
    {
        // Only the references are dropped, since the old copies went with the old map. Clearing
        // _failed lets the new map's layout be checked again.
        foreach (var hint in Hints)
        {
            hint.Item = null;
            hint.BuiltFor = null;
        }
        _failed = false;
    }
}
