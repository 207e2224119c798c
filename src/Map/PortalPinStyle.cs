/*
 * Recolours and resizes the portal pins on the game map and layers them so the chosen one is drawn
 * on top. Apply is the entry point and is meant to be called again on each refresh. For every pin
 * it picks the home or portal colour, lightens the highlighted pin, shows or hides the favourite
 * ring and sets the size, while collecting icon and name transforms into two shared lists that
 * BringToFront then reorders. The ring sprite is drawn once and cached for every ring after it.
 * DimOthers works separately on all the other pins on the map and fades everything not in the
 * given set.
 */
using System.Collections.Generic;
using PortalNetwork.Portals;
using UnityEngine;
using UnityEngine.UI;

namespace PortalNetwork.Map
{
    // How portals look on the map: their colour, the ring marking a favourite, and the pulse on the highlighted one.
    internal static class PortalPinStyle
    {
        private const string RingName = "PortalNetwork_FavouriteRing";
        /// <summary>
        /// Built by RingSprite on first use and kept for the rest of the session, so every ring
        /// image shares one sprite.
        /// </summary>
        private static Sprite _ringSprite;

        private const float HighlightBrightness = 0.45f; // how far the highlighted pin is lightened towards white
        private const float PulseMin = 1f;        // the pulse's smallest size, relative to pin size
        private const float PulseMax = 1.2f;      // the pulse's largest size, relative to pin size
        /// <summary>
        /// The pulse follows a sine wave, so at 1.2 per second one full grow-and-shrink cycle takes
        /// about 0.83 seconds.
        /// </summary>
        private const float PulsesPerSecond = 1.2f;

        // Colours and ring geometry come from config.
        internal static Color PortalColor { get { return PortalNetworkPlugin._portalIconColour.Value; } }
        internal static Color HomeColor { get { return PortalNetworkPlugin._homeIconColour.Value; } }
        internal static Color FavouriteColor { get { return PortalNetworkPlugin._favouriteRingColour.Value; } }
        private static float RingMargin { get { return PortalNetworkPlugin._favouriteRingSize.Value; } }
        private static float RingThickness { get { return PortalNetworkPlugin._favouriteRingThickness.Value; } }

        // Cleared and refilled on every Apply.
        private static readonly List<Transform> Icons = new List<Transform>();
        private static readonly List<Transform> Names = new List<Transform>();

        /// <summary>
        /// Pins are compared by reference, so home and highlighted must be the same PinData objects
        /// found in pins to get the home colour or the pulse. A null highlighted means no pin
        /// pulses and none is lifted. Pins without an icon image are still sized and layered.
        /// </summary>
        internal static void Apply(IEnumerable<Minimap.PinData> pins, Minimap.PinData home, Minimap.PinData highlighted = null)
        {
            Icons.Clear();
            Names.Clear();
            // Fetched once per call and matched against each pin through PortalFavourites.Key of
            // the pin's position.
            HashSet<string> favourites = PortalFavourites.GetFavourites();
            foreach (Minimap.PinData pin in pins)
            {
                if (pin.m_iconElement != null)
                {
                    Color colour = pin == home ? HomeColor : PortalColor;
                    // Lerp also blends alpha, so an opaque colour stays opaque: with 0.45, a pure
                    // red (1, 0, 0) is shown as (1, 0.45, 0.45).
                    pin.m_iconElement.color = pin == highlighted ? Color.Lerp(colour, Color.white, HighlightBrightness) : colour;
                    SetBorder(pin.m_iconElement, favourites.Contains(PortalFavourites.Key(pin.m_pos)));
                }
                SetSize(pin, pin == highlighted);
                // The highlighted pin is kept out of both lists here and appended after the loop,
                // so it is last in each list and ends up on top.
                if (pin != highlighted)
                {
                    if (pin.m_uiElement != null) Icons.Add(pin.m_uiElement);
                    if (pin.m_NamePinData?.PinNameRectTransform != null) Names.Add(pin.m_NamePinData.PinNameRectTransform);
                }
            }
            // The picked portal sits in front of everything -- any pin, any cluster, wherever it lands.
            if (highlighted?.m_uiElement != null) Icons.Add(highlighted.m_uiElement);
            if (highlighted?.m_NamePinData?.PinNameRectTransform != null) Names.Add(highlighted.m_NamePinData.PinNameRectTransform);
            BringToFront(Icons);
            BringToFront(Names);
        }

        // The element drawn last is the one on top, so the given elements are moved to the end of their parent's children.
        // When they already are, in list order, nothing is moved.
        private static void BringToFront(List<Transform> elements)
        {
            if (elements.Count == 0) return;
            Transform parent = elements[0].parent;
            if (parent == null) return;
            // Example: with 10 children and 3 elements, first is 7, and if all three already sit
            // at sibling indexes 7 to 9 under this parent in list order, nothing is moved.
            int first = parent.childCount - elements.Count;
            bool already = true;
            foreach (Transform element in elements)
            {
                // An element under a different parent also forces the move, although
                // SetAsLastSibling then moves it within its own parent.
                if (element.parent != parent || element.GetSiblingIndex() != first++) { already = false; break; }
            }
            if (already) return;
            // In list order, so the last element ends up on top.
            foreach (Transform element in elements) element.SetAsLastSibling();
        }

        private static void SetSize(Minimap.PinData pin, bool pulsing)
        {
            Minimap map = Minimap.instance;
            if (pin.m_uiElement == null || map == null) return;

            float size = map.m_mode == Minimap.MapMode.Large ? map.m_pinSizeLarge : map.m_pinSizeSmall;
            if (pin.m_doubleSize) size *= 2f;
            // The sine's -1 to 1 range is mapped to 0 to 1 and then to 1 to 1.2, so a base size of
            // 20 swings between 20 and 24. Double-size pins are doubled first and then pulse
            // around the doubled size.
            if (pulsing) size *= Mathf.Lerp(PulseMin, PulseMax, (Mathf.Sin(Time.unscaledTime * PulsesPerSecond * 2f * Mathf.PI) + 1f) / 2f);

            // Only write the size when it differs, so unchanged pins aren't rebuilt for nothing.
            Vector2 current = pin.m_uiElement.rect.size;
            if (Mathf.Approximately(current.x, size) && Mathf.Approximately(current.y, size)) return;
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
        }

        // Fades every map pin that isn't one of ours to the given opacity, pins shared by other players
        // keeping the grey of the shared-map fade.
        internal static void DimOthers(HashSet<Minimap.PinData> ours, float opacity)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // Both colours scale their alpha by opacity: at opacity 0.5 and a fade of 1, pins with
            // a nonzero owner get alpha 0.4 and the others 0.5. Each pin's name text takes the
            // same colour as its icon.
            Color own = new Color(0.7f, 0.7f, 0.7f, 0.8f * map.m_sharedMapDataFade * opacity);
            Color shared = new Color(1f, 1f, 1f, opacity);
            foreach (Minimap.PinData pin in map.m_pins)
            {
                // Pins that are in ours, or that have no icon, keep whatever colour they already
                // have.
                if (pin.m_iconElement == null || ours.Contains(pin)) continue;
                Color colour = pin.m_ownerID != 0 ? own : shared;
                pin.m_iconElement.color = colour;
                if (pin.m_NamePinData?.PinNameText != null) pin.m_NamePinData.PinNameText.color = colour;
            }
        }

        // Shows or hides the favourite ring, building it the first time a pin's icon is seen.
        private static void SetBorder(Image icon, bool favourite)
        {
            // The ring is looked up by its fixed name among the icon's direct children, so each
            // icon gets at most one ring.
            Transform ring = icon.transform.Find(RingName);
            if (ring == null)
            {
                // A non-favourite without a ring creates nothing. A new ring is created active.
                if (favourite) CreateRing(icon.transform);
                return;
            }
            // Only touch the ring when its state actually changes.
            if (ring.gameObject.activeSelf != favourite) ring.gameObject.SetActive(favourite);
        }

        // A white ring, so the colour you set is what you see whatever it is. Built in code.
        private static RectTransform CreateRing(Transform icon)
        {
            GameObject go = new GameObject(RingName, typeof(RectTransform), typeof(Image));
            RectTransform ring = (RectTransform)go.transform;
            ring.SetParent(icon, false);
            // Anchors outside 0 to 1 make the ring larger than the icon: a margin of 0.25 puts the
            // anchors at -0.25 and 1.25, so the ring is 1.5 times the icon on each axis, and the
            // zero offsets hold it exactly on those anchors.
            ring.anchorMin = new Vector2(-RingMargin, -RingMargin);
            ring.anchorMax = new Vector2(1f + RingMargin, 1f + RingMargin);
            ring.offsetMin = Vector2.zero;
            ring.offsetMax = Vector2.zero;
            Image image = go.GetComponent<Image>();
            image.sprite = RingSprite();
            image.color = FavouriteColor;
            // With raycastTarget off, the ring receives no pointer hits of its own.
            image.raycastTarget = false;
            return ring;
        }

        // A ring with smoothed edges, reaching inwards from the texture's edge by the configured fraction of its size.
        private static Sprite RingSprite()
        {
            if (_ringSprite != null) return _ringSprite;
            const int size = 128;
            // Example: a thickness of 0.1 gives edge = 64 - 12.8 = 51.2, so the ring is opaque
            // between radius 51.2 and 64.
            float edge = size / 2f - size * RingThickness;
            float radius = size / 2f;
            Vector2 centre = new Vector2(radius, radius);
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
                    // Alpha is the pixel's distance inside the nearer of the two edges plus half a
                    // pixel, clamped to 0 to 1. At distance 51.2 it is 0.5, at 52.2 it is 1.5
                    // clamped to 1, and at 64.5 it is 0, which gives a one-pixel soft edge on both
                    // sides.
                    float alpha = Mathf.Clamp01(Mathf.Min(distance - edge, radius - distance) + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255f * alpha));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            _ringSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            // HideAndDontSave on both the texture and the sprite keeps them across scene loads.
            // Nothing here destroys them, so the one pair lasts for the session.
            _ringSprite.hideFlags = HideFlags.HideAndDontSave;
            return _ringSprite;
        }
    }
}
