/*
 * Shows a scrollable list of portals next to the large map, built entirely from static state. Show
 * copies the given portals, the origin and the current portal id into static fields, building the
 * panel on first use. Every later change calls Rebuild, which destroys all rows and makes them
 * again from that copy: typing in the search box, flipping a grouping toggle, starring a row, a
 * new home or an updated portal. Hovering works both ways: RowHover tells the map which pin to
 * light, and ShowHighlight tints the row for a hovered pin. Icons are drawn into textures from
 * outlines on first use and then kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using PortalNetwork.Core;
using PortalNetwork.Network;
using PortalNetwork.Map;
using PortalNetwork.Portals;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PortalNetwork.UI
{
    /// <summary>
    /// The portal list shown beside the large map. It sits to the left of the map panel, lists
    /// every portal the local player may see, puts a star in front of the favourites and lets you
    /// search and filter. Clicking a row travels.
    /// </summary>
    internal static class PortalPickerPanel
    {
        /// <summary>
        /// The panel is 440 by 600 pixels, anchored to the middle of the map root's left edge and
        /// inset by PanelMarginLeft.
        /// </summary>
        private const float PanelWidth = 440f;
        private const float PanelHeight = 600f;
        private const float PanelMarginLeft = 40f;
        private const float RowHeight = 34f;
        private const float StarSize = 26f;
        /// <summary>
        /// The width of the distance column.
        /// </summary>
        private const float DistanceWidth = 64;
        private const float IconButtonSize = 22f;
        /// <summary>
        /// Besides layout padding, this is passed as the font size for the search field, the group
        /// headers and the empty-list text.
        /// </summary>
        private const int Padding = 16;
        /// <summary>
        /// The generated icon textures are 64 by 64 pixels.
        /// </summary>
        private const int SpriteSize = 64;

        // Used when the inventory's recipe list, whose scroll speed the panel copies, cannot be reached.
        private const float FallbackScrollSensitivity = 3000f;

        /// <summary>
        /// A star that is not a favourite stays visible, but faint at a quarter alpha, so it can
        /// still be clicked.
        /// </summary>
        private static readonly Color StarOff = new Color(1f, 1f, 1f, 0.25f);
        private static readonly Color ListBackground = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color IconIdle = new Color(1f, 1f, 1f, 0.6f);
        /// <summary>
        /// A padlock that is off is dimmer still than an unlit star.
        /// </summary>
        private static readonly Color LockOff = new Color(1f, 1f, 1f, 0.2f);

        /// <summary>
        /// The portals from the last Show. SetHome and UpdatePortal change this list in place, and
        /// Rebuild reads only from it.
        /// </summary>
        private static readonly List<PortalInfo> Portals = new List<PortalInfo>();
        /// <summary>
        /// Every row and group header that Rebuild created, so ClearRows can destroy them. The
        /// empty-list text is not in here and is toggled instead.
        /// </summary>
        private static readonly List<GameObject> Rows = new List<GameObject>();
        /// <summary>
        /// Maps a portal id to its row's background image for ShowHighlight. It is emptied together
        /// with the rows.
        /// </summary>
        private static readonly Dictionary<ZDOID, Image> RowBackgrounds = new Dictionary<ZDOID, Image>();

        private static GameObject _panel;
        private static Button _goBackButton;
        private static Text _goBackText;
        private static RectTransform _content;
        private static ScrollRect _scroll;
        private static Text _emptyText;
        private static Sprite _starSprite;
        private static Sprite _homeSprite;
        private static Sprite _pencilSprite;
        private static Sprite _lockSprite;
        private static InputField _search;
        private static Text _biomeButtonText;
        private static Text _distanceButtonText;
        /// <summary>
        /// The point that distances, direction words and the go-back lookup are measured from.
        /// </summary>
        private static Vector3 _origin;
        /// <summary>
        /// The portal the player is at. Its row sorts first in its group and has no travel click.
        /// </summary>
        private static ZDOID _current;
        /// <summary>
        /// The id whose row is tinted right now. ZDOID.None means no row is tinted.
        /// </summary>
        private static ZDOID _shownHighlight = ZDOID.None;
        private static Color StarOn => PortalPinStyle.FavouriteColor;
        /// <summary>
        /// The favourite colour at a quarter alpha, so the row's text stays readable under the
        /// tint.
        /// </summary>
        private static Color RowHighlight => new Color(StarOn.r, StarOn.g, StarOn.b, 0.25f);

        /// <summary>True while typing in the search box, so map hotkeys do not then also fire.</summary>
        internal static bool SearchFocused => _search != null && _search.isFocused && _panel != null && _panel.activeInHierarchy;

        /// <summary>Whether the cursor is over the list itself, so scrolling there does not zoom the map.</summary>
        internal static bool IsPointerOver()
        {
            // A null camera is what Unity expects for a screen-space overlay canvas when it tests
            // the pointer against the panel rectangle.
            return _panel != null && _panel.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_panel.transform, ZInput.pointerPosition, null);
        }

        /// <summary>
        /// Returns without doing anything if there is no large map or the panel cannot be built.
        /// Otherwise it replaces the whole list, clears the search and shows the list scrolled to
        /// the top.
        /// </summary>
        internal static void Show(IEnumerable<PortalInfo> portals, ZDOID current, Vector3 origin)
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_largeRoot == null) return;
            if (_panel == null && !Create(map.m_largeRoot.transform)) return;

            Portals.Clear();
            Portals.AddRange(portals);
            _origin = origin;
            _current = current;
            // Clearing without notify stops the search listener from rebuilding here, so the list
            // is built once, at the Rebuild call below.
            _search.SetTextWithoutNotify("");
            // This is read on every Show, because the inventory may not have existed when the
            // panel was first made.
            _scroll.scrollSensitivity = VanillaScrollSensitivity();
            // The panel goes last among the map root's children so that it draws on top of them.
            _panel.transform.SetAsLastSibling();
            _panel.SetActive(true);
            Rebuild();
            // Set after Rebuild so the new content size is used; 1 is the top of the list.
            _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>The scroll distance one wheel notch covers here, copied from the inventory list.</summary>
        private static float VanillaScrollSensitivity()
        {
            InventoryGui inventory = InventoryGui.instance;
            // Either the inventory or its recipe list is missing, so the fixed value is used.
            if (inventory == null || inventory.m_recipeEnsureVisible == null) return FallbackScrollSensitivity;

            ScrollRect scroll = inventory.m_recipeEnsureVisible.GetComponent<ScrollRect>();
            return scroll != null ? scroll.scrollSensitivity : FallbackScrollSensitivity;
        }

        /// <summary>
        /// Sets IsHome on exactly the portals whose id equals home and clears it on every other
        /// one. An id that matches no portal leaves no home at all. Does nothing while the panel is
        /// hidden, because the next Show replaces the list.
        /// </summary>
        internal static void SetHome(ZDOID home)
        {
            if (_panel == null || !_panel.activeSelf) return;

            for (int i = 0; i < Portals.Count; i++)
            {
                PortalInfo p = Portals[i];
                // Each entry is changed on a local copy and written back into the list by index.
                p.IsHome = p.Id == home;
                Portals[i] = p;
            }
            Rebuild();
        }

        /// <summary>
        /// Replaces every entry with the changed portal's id. The home flag is taken from the list,
        /// not from the incoming info, because only SetHome decides it. If no id matches, the list
        /// stays as it was but is still rebuilt.
        /// </summary>
        internal static void UpdatePortal(PortalInfo changed)
        {
            if (_panel == null || !_panel.activeSelf) return;

            for (int i = 0; i < Portals.Count; i++)
            {
                if (Portals[i].Id != changed.Id) continue;
                changed.IsHome = Portals[i].IsHome;
                Portals[i] = changed;
            }
            Rebuild();
        }

        internal static void Hide()
        {
            // The rows are destroyed, but the panel object is only deactivated, so the next Show
            // reuses it.
            Portals.Clear();
            ClearRows();
            if (_panel != null) _panel.SetActive(false);
        }

        // ---------------- construction ----------------

        private static bool Create(Transform parent)
        {
            // Create returns false before building anything if the Jotunn fonts are not loaded.
            // _panel then stays null, so the next Show tries again.
            GUIManager gui = GUIManager.Instance;
            if (gui == null || gui.AveriaSerifBold == null)
            {
                PortalNetworkPlugin._log.LogWarning("Jotunn GUI resources not ready, not showing the portal list.");
                return false;
            }

            // The sizes passed here are zero; the anchors, pivot and size set below place the
            // panel.
            _panel = gui.CreateWoodpanel(parent, Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f, false);
            _panel.name = "PortalNetwork_PortalList";
            RectTransform panel = (RectTransform)_panel.transform;
            // Anchor and pivot both sit at the left middle, so an anchoredPosition of (40, 0) puts
            // the panel's left edge 40 pixels in from the map's left edge, centred vertically.
            panel.anchorMin = new Vector2(0f, 0.5f);
            panel.anchorMax = new Vector2(0f, 0.5f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            panel.anchoredPosition = new Vector2(PanelMarginLeft, 0f);

            // Children stack top to bottom in the order they are created: title, go-back button,
            // search, grouping toggles, list.
            VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(Padding, Padding, Padding, Padding);
            layout.spacing = 8f;
            SetControl(layout);

            GameObject title = CreateText(_panel.transform, "$portalnetwork_panel_title", gui.NorseBold, 30, gui.ValheimOrange, TextAnchor.MiddleCenter).gameObject;
            AddLayout(title, height: 36f);

            // Travels back to the portal the player last came from.
            GameObject goBack = gui.CreateButton("", _panel.transform, Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f);
            // The go-back button's caption and click are filled in by UpdateGoBack on every
            // rebuild.
            AddLayout(goBack, height: 38f);
            _goBackButton = goBack.GetComponent<Button>();
            _goBackText = goBack.GetComponentInChildren<Text>();
            // Wrapping lets a long "go back" label run onto a second line inside the 38-pixel
            // button.
            _goBackText.horizontalOverflow = HorizontalWrapMode.Wrap;

            CreateSearch(_panel.transform);
            CreateGroupButtons(_panel.transform);
            // The list is created last. Its flexibleHeight of 1 takes whatever height the
            // fixed-height children leave.
            CreateList(_panel.transform);
            return true;
        }

        /// <summary>
        /// The two toggles: by region and by distance. Both on is regions subdivided by ring. Each
        /// one is saved as it is pressed.
        /// </summary>
        private static void CreateGroupButtons(Transform parent)
        {
            // A horizontal row holding the two toggle buttons, side by side.
            GameObject row = new GameObject("Grouping", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8;
            SetControl(layout);
            // This overrides the horizontal default set by SetControl, so the two buttons share
            // the width equally.
            layout.childForceExpandWidth = true;
            AddLayout(row, height: 32f);

            _biomeButtonText = CreateGroupButton(row.transform, "$portalnetwork_group_biome", PortalNetworkPlugin._groupByBiome);
            _distanceButtonText = CreateGroupButton(row.transform, "$portalnetwork_group_distance", PortalNetworkPlugin._groupByDistance);
        }

        private static Text CreateGroupButton(Transform row, string label, BepInEx.Configuration.ConfigEntry<bool> setting)
        {
            // The label is localised once, here. Each click flips the linked config entry,
            // rebuilds the list and jumps back to the top.
            GameObject button = GUIManager.Instance.CreateButton(Localize(label), row, Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f);
            AddLayout(button, height: 30, flexibleWidth: 1);
            button.GetComponent<Button>().onClick.AddListener(delegate
            {
                setting.Value = !setting.Value;
                Rebuild();
                _scroll.verticalNormalizedPosition = 1f;
            });
            return button.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// This runs on every Rebuild, so the colours follow the config even when it was changed
        /// somewhere else.
        /// </summary>
        private static void UpdateGroupButtons()
        {
            // The button that is on glows, the one that is off is dull.
            _biomeButtonText.color = PortalNetworkPlugin._groupByBiome.Value ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
            _distanceButtonText.color = PortalNetworkPlugin._groupByDistance.Value ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
        }

        private static void CreateSearch(Transform parent)
        {
            // Padding, 16, is passed as the font size of the field.
            GameObject field = GUIManager.Instance.CreateInputField(parent, Vector2.zero, Vector2.zero, Vector2.zero,
                InputField.ContentType.Standard, Localize("$portalnetwork_search_placeholder"), Padding, 0f, 0f);
            field.name = "Search";
            AddLayout(field, height: 32f);

            _search = field.GetComponent<InputField>();
            // The search text is capped at 40 characters.
            _search.characterLimit = 40;
            ClearButton.Add(_search);
            // Each keystroke rebuilds the whole list using the trimmed text, then scrolls back to
            // the top.
            _search.onValueChanged.AddListener(delegate
            {
                Rebuild();
                _scroll.verticalNormalizedPosition = 1f;
            });
        }

        private static void CreateList(Transform parent)
        {
            // The hierarchy is List (background and ScrollRect), then Viewport (clipped by
            // RectMask2D), then Content (layout and size fitter). The scrollbar sits beside the
            // viewport.
            GameObject scrollObj = new GameObject("List", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            scrollObj.transform.SetParent(parent, false);
            scrollObj.GetComponent<Image>().color = ListBackground;
            // Only height is flexible, so the list fills the panel below the fixed-height
            // controls.
            AddLayout(scrollObj, flexibleHeight: 1f);

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scrollObj.transform, false);
            RectTransform viewportRect = (RectTransform)viewport.transform;
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            // The viewport is inset 4 pixels from the list's bottom and left.
            viewportRect.offsetMin = new Vector2(4f, 4f);
            // Room for the bar on the right without covering the rows
            viewportRect.offsetMax = new Vector2(-16f, -4f);

            GameObject contentObj = new GameObject("Content", typeof(RectTransform));
            contentObj.transform.SetParent(viewport.transform, false);
            _content = (RectTransform)contentObj.transform;
            // Content is pinned to the top and stretches across the width, with a top pivot, so it
            // grows downward as the size fitter sets its height.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;

            VerticalLayoutGroup contentLayout = contentObj.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 4f;
            contentLayout.padding = new RectOffset(4, 4, 4, 4);
            SetControl(contentLayout);
            // The preferred height, which is the sum of the rows plus spacing, makes Content
            // taller than the viewport, and that is what makes it scroll.
            contentObj.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject barObj = DefaultControls.CreateScrollbar(GUIManager.Instance.ValheimControlResources);
            barObj.transform.SetParent(scrollObj.transform, false);
            Scrollbar bar = barObj.GetComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect, where a normalized position of 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            GUIManager.Instance.ApplyScrollbarStyle(bar);

            RectTransform barRect = (RectTransform)barObj.transform;
            // The bar is pinned to the list's right edge, 10 pixels wide, 8 pixels shorter than
            // the list and 3 pixels inside it.
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.sizeDelta = new Vector2(10f, -8f);
            barRect.anchoredPosition = new Vector2(-3f, 0f);

            _scroll = scrollObj.GetComponent<ScrollRect>();
            _scroll.viewport = viewportRect;
            _scroll.content = _content;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped movement stops the content at either end with no elastic overshoot.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.verticalScrollbar = bar;
            // The bar hides itself whenever all rows fit in the viewport.
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The empty-list text lives inside Content but is not in Rows, so ClearRows never
            // destroys it. Rebuild only shows or hides it.
            _emptyText = CreateText(contentObj.transform, "", GUIManager.Instance.AveriaSerifBold, Padding, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            _emptyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            AddLayout(_emptyText.gameObject, height: 60f);
        }

        // ---------------- rows ----------------

        private static void Rebuild()
        {
            // Old rows go first. The panel check comes after, so a missing panel still leaves no
            // stale rows.
            ClearRows();
            if (_panel == null) return;

            UpdateGoBack();
            UpdateGroupButtons();

            // Read at build time, so a star that was just toggled shows straight away.
            HashSet<string> favourites = PortalFavourites.GetFavourites();
            // Trimming means a search of only spaces behaves like no search at all.
            string filter = _search != null ? _search.text.Trim() : "";

            // The home portal comes first, the rest follow in a flat list or in groups.
            List<RowData> shown = Portals
                .Select(p => new RowData(p, p.Id == _current, favourites.Contains(PortalFavourites.Key(p.Position)), Label(p)))
                .Where(r => filter.Length == 0 || r.Label.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();

            // Home rows go above every header, outside all groups. If several portals were marked
            // home, they would all appear here.
            foreach (RowData home in shown.Where(r => r.Portal.IsHome)) Rows.Add(CreateRow(home.Portal, home.Current, home.Favourite, home.Label));

            List<RowData> rest = shown.Where(r => !r.Portal.IsHome).ToList();
            bool byBiome = PortalNetworkPlugin._groupByBiome.Value;
            bool byDistance = PortalNetworkPlugin._groupByDistance.Value;

            // With both toggles off, the list has no headers and is sorted as one block.
            if (!byBiome && !byDistance)
            {
                AddRows(rest);
            }
            else
            {
                // The positions, the biome lookup, the two flags, the origin and the configured
                // ring size go to PortalGroups.Build. Each group it returns becomes a header
                // followed by its sorted rows.
                foreach (PortalGroups.Group<RowData> group in PortalGroups.Build(rest,
                    r => r.Portal.Position, BiomeAt, byBiome, byDistance, _origin, PortalNetworkPlugin._groupDistance.Value))
                {
                    Rows.Add(CreateHeader(GroupTitle(group, byBiome, byDistance)));
                    AddRows(group.Items);
                }
            }

            // The text shows only when there is not even a header. Its message depends on whether
            // a search is active.
            _emptyText.gameObject.SetActive(Rows.Count == 0);
            _emptyText.text = Localize(filter.Length > 0 ? "$portalnetwork_no_matches" : "$portalnetwork_no_other_portals");
        }

        /// <summary>Adds rows with the current portal first, then favourites, then by name.</summary>
        private static void AddRows(IEnumerable<RowData> rows)
        {
            // Descending order on a bool puts true first. A favourite "b" therefore comes before a
            // non-favourite "a", and the current portal comes before both; ties are sorted by
            // label, ignoring case.
            foreach (RowData row in rows
                .OrderByDescending(r => r.Current)
                .ThenByDescending(r => r.Favourite)
                .ThenBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase))
            {
                Rows.Add(CreateRow(row.Portal, row.Current, row.Favourite, row.Label));
            }
        }

        /// <summary>One heading above a group of rows: its region, its ring, or both.</summary>
        private static string GroupTitle(PortalGroups.Group<RowData> group, bool byBiome, bool byDistance)
        {
            // Biome.None is titled as "other". Any other biome becomes "$biome_" plus its
            // lowercased enum name, so Biome.Swamp looks up "$biome_swamp".
            string region = group.Biome == Heightmap.Biome.None ? Localize("$portalnetwork_group_other") : Localize("$biome_" + group.Biome.ToString().ToLowerInvariant());

            // The here ring has no centre worth measuring from, and its header says so instead of quoting 0 m.
            if (!byDistance) return region;
            // A group holding the current portal is called "here". Any other group shows the
            // ground distance from the origin to the group centre, ignoring height, plus a
            // direction word.
            string ring = group.Items.Any(r => r.Current) ? Localize("$portalnetwork_group_here")
                : FormatDistance(Utils.DistanceXZ(_origin, group.Centre)) + " " + Localize(PortalGroups.DirectionToken(_origin, group.Centre));
            if (!byBiome) return ring;

            // With both toggles on, the heading joins region and ring, as in "region · ring".
            return region + " · " + ring;
        }

        /// <summary>One unclickable line that splits the list into groups.</summary>
        private static GameObject CreateHeader(string title)
        {
            GUIManager gui = GUIManager.Instance;
            Text label = CreateText(_content, title, gui.AveriaSerifBold, Padding, gui.ValheimOrange, TextAnchor.LowerLeft);
            // The title has already been localised by GroupTitle. Assigning it here keeps it
            // exactly as it was built.
            label.text = title;
            AddLayout(label.gameObject, height: StarSize);
            return label.gameObject;
        }

        /// <summary>
        /// The button that travels back to the portal the player last came from, if it is still listed.
        /// </summary>
        private static void UpdateGoBack()
        {
            // The old listener is removed first. Without this, each rebuild would stack another
            // teleport on the same click.
            _goBackButton.onClick.RemoveAllListeners();

            PortalInfo target = default;
            // The button is enabled only when a go-back key exists for the origin and a listed
            // portal other than the current one has that key. target is captured by the click
            // listener.
            bool enabled = PortalFavourites.TryGetGoBackKey(_origin, out string key) && TryFind(key, out target);
            _goBackButton.interactable = enabled;

            if (enabled)
            {
                _goBackText.text = Localize("$portalnetwork_go_back") + " " + Label(target);
                _goBackButton.onClick.AddListener(delegate { PortalMapPicker.Teleport(target); });
            }
            else
            {
                _goBackText.text = Localize("$portalnetwork_no_last_portal");
            }
        }

        /// <summary>Whether the portal the button goes back to still exists and is somewhere else.</summary>
        private static bool TryFind(string key, out PortalInfo portal)
        {
            // The match is made by position key, not by id. The current portal is skipped, so the
            // button never points at the portal the player stands on. The first match wins.
            foreach (PortalInfo p in Portals)
            {
                if (p.Id == _current || PortalFavourites.Key(p.Position) != key) continue;

                portal = p;
                return true;
            }

            portal = default;
            return false;
        }

        private static GameObject CreateRow(PortalInfo portal, bool current, bool favourite, string label)
        {
            GUIManager gui = GUIManager.Instance;

            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(Image));
            row.transform.SetParent(_content, false);
            Image background = row.GetComponent<Image>();
            // The background is clear until ShowHighlight tints it.
            background.color = Color.clear;
            // Indexing overwrites, so if one id appeared in two rows, only the last one built
            // would be highlighted.
            RowBackgrounds[portal.Id] = background;
            // The hover component ties the row to its pin on the map.
            row.AddComponent<RowHover>().Portal = portal.Id;

            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            SetControl(layout);
            AddLayout(row, height: RowHeight);

            // The home row gets a fixed house icon in place of the star, so the home portal cannot
            // be starred from here.
            if (portal.IsHome)
            {
                // A solid home in the home colour, where a favourite is a star
                GameObject home = new GameObject("Home", typeof(RectTransform), typeof(Image));
                home.transform.SetParent(row.transform, false);
                AddLayout(home, StarSize, StarSize);
                Image homeIcon = home.GetComponent<Image>();
                homeIcon.sprite = HomeSprite();
                homeIcon.preserveAspect = true;
                homeIcon.color = PortalPinStyle.HomeColor;
                homeIcon.raycastTarget = false;
            }
            else
            {
                GameObject star = new GameObject("Star", typeof(RectTransform), typeof(Image), typeof(Button));
                star.transform.SetParent(row.transform, false);
                AddLayout(star, StarSize, StarSize);
                Image starIcon = star.GetComponent<Image>();
                starIcon.sprite = StarSprite();
                starIcon.preserveAspect = true;
                starIcon.color = favourite ? StarOn : StarOff;

                Button starButton = star.GetComponent<Button>();
                starButton.transition = Selectable.Transition.None;
                // favourite is the state at build time. The click stores its opposite, and Rebuild
                // then reads the favourites again, so the star updates at once.
                starButton.onClick.AddListener(delegate
                {
                    PortalFavourites.SetFavourite(portal, !favourite);
                    Rebuild();
                });
            }

            GameObject nameButton = gui.CreateButton(label, row.transform, Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f);
            AddLayout(nameButton, height: 30, flexibleWidth: 1);
            Text nameText = nameButton.GetComponentInChildren<Text>();
            nameText.alignment = TextAnchor.MiddleLeft;
            nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit shrinks the name from 16 down to 11 points before it wraps.
            nameText.resizeTextForBestFit = true;
            nameText.resizeTextMinSize = 11;
            nameText.resizeTextMaxSize = 16;
            RectTransform nameRect = (RectTransform)nameText.transform;
            // The caption stretches over the whole button, with 10 pixels of room on the left and
            // 6 on the right.
            nameRect.anchorMin = Vector2.zero;
            nameRect.anchorMax = Vector2.one;
            nameRect.offsetMin = new Vector2(10f, 0f);
            nameRect.offsetMax = new Vector2(-6f, 0f);

            Button button = nameButton.GetComponent<Button>();
            // The current portal's name is greyed out and gets no travel listener.
            button.interactable = !current;
            if (!current) button.onClick.AddListener(delegate { PortalMapPicker.Teleport(portal); });

            // On the portal you are standing on the figure would always be too close to be worth reading
            string distance = current ? Localize("$portalnetwork_here") : FormatDistance(Vector3.Distance(_origin, portal.Position));
            AddLayout(CreateText(row.transform, distance, gui.AveriaSerifBold, 14, gui.ValheimBeige, TextAnchor.MiddleRight).gameObject, width: DistanceWidth, height: RowHeight);

            // Each of these adds either an icon or a spacer of the same size, so the columns line
            // up in every row.
            AddRenameButton(row.transform, portal);
            AddLockButton(row.transform, portal);

            return row;
        }

        /// <summary>Who is pressing: the local player's id and whether they are an admin.</summary>
        private static Requester LocalRequester()
        {
            Player local = Player.m_localPlayer;
            // With no local player, the requester id is 0.
            return new Requester(local != null ? local.GetPlayerID() : 0L, PlayerIdentity.LocalIsAdmin());
        }

        /// <summary>A pencil that opens the usual text box and sends the result to the server.</summary>
        private static void AddRenameButton(Transform row, PortalInfo portal)
        {
            // When renaming is not allowed, a spacer keeps the pencil column aligned.
            if (!PortalRegistry.CanRename(portal, LocalRequester()))
            {
                AddSpacer(row);
                return;
            }

            Button button = CreateIconButton(row, "Rename", PencilSprite(), IconIdle);
            button.onClick.AddListener(delegate
            {
                // The game's text box opens with the receiver, which prefills it and sends the
                // result. 10 is the character limit passed to the box.
                TextInput.instance.RequestText(new RenameReceiver(portal), "$piece_portal_tag", 10);
            });
        }

        /// <summary>
        /// A padlock that keeps the portal's name where it is. Only someone who may change the
        /// portal can switch it; anyone else sees it lit while the name is locked.
        /// </summary>
        private static void AddLockButton(Transform row, PortalInfo portal)
        {
            bool canChange = PortalRegistry.CanChange(portal, LocalRequester());
            // The padlock is left out entirely only when the player cannot change the portal and
            // the name is not locked.
            if (!canChange && !portal.NameLocked)
            {
                AddSpacer(row);
                return;
            }

            // A locked name is lit in the favourite colour; an unlocked one is faint.
            Button button = CreateIconButton(row, "NameLock", LockSprite(), portal.NameLocked ? StarOn : LockOff);

            // Someone who may not change it only sees the lit padlock, without a button behind it.
            button.interactable = canChange;
            // The request asks for the opposite of the lock state as it was when the row was
            // built.
            if (canChange) button.onClick.AddListener(delegate { PortalNetworkRpc.SendNameLockRequest(portal.Id, !portal.NameLocked); });
        }

        private static Button CreateIconButton(Transform row, string name, Sprite sprite, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            obj.transform.SetParent(row, false);
            AddLayout(obj, IconButtonSize, IconButtonSize);

            Image image = obj.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = color;

            Button button = obj.GetComponent<Button>();
            // With no transition, the colour set here stays even when the button is not
            // interactable, which keeps a locked padlock lit for viewers.
            button.transition = Selectable.Transition.None;
            return button;
        }

        private static void AddSpacer(Transform row)
        {
            // An empty box the size of an icon, holding a column open.
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(row, false);
            AddLayout(spacer, IconButtonSize, IconButtonSize);
        }

        /// <summary>Mirrors a map pin's hover onto the matching row, or puts it back.</summary>
        internal static void ShowHighlight(ZDOID portal)
        {
            // Calling again with the same id does nothing. Passing ZDOID.None clears the tint.
            if (portal == _shownHighlight) return;

            // The old row is untinted before the new one is tinted. An id with no row, such as a
            // filtered-out portal, tints nothing but is still tracked.
            if (RowBackgrounds.TryGetValue(_shownHighlight, out Image previous) && previous != null) previous.color = Color.clear;
            if (RowBackgrounds.TryGetValue(portal, out Image next) && next != null) next.color = RowHighlight;

            _shownHighlight = portal;
        }

        private static void ClearRows()
        {
            // New rows start clear, so the highlight tracking is reset along with the image map.
            RowBackgrounds.Clear();
            _shownHighlight = ZDOID.None;
            foreach (GameObject row in Rows)
            {
                if (row == null) continue;
                // Destroy only happens at the end of the frame. Deactivating first hides the row
                // now and triggers RowHover.OnDisable, which unlights its pin.
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }
            Rows.Clear();
        }

        /// <summary>
        /// Builds labels such as "Name (Biome)", "Name (Biome, private)", "Name (private)" when the
        /// biome is unknown, or just "Name". Search, sort and the go-back button all use this text.
        /// </summary>
        internal static string Label(PortalInfo portal)
        {
            string biome = BiomeName(portal.Position);
            if (portal.Visibility == PortalVisibility.Private)
            {
                string privateText = Localize("$portalnetwork_private_suffix");
                biome = string.IsNullOrEmpty(biome) ? privateText : ($"{biome}, {privateText}");
            }

            string name = PortalNames.Display(portal);
            return string.IsNullOrEmpty(biome) ? name : ($"{name} ({biome})");
        }

        // ---------------- helpers ----------------

        /// <summary>The biome under a point.</summary>
        private static Heightmap.Biome BiomeAt(Vector3 position)
        {
            // Returns Biome.None when no world generator exists.
            return WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(position);
        }

        private static string BiomeName(Vector3 position)
        {
            // An empty string makes Label leave out the parentheses.
            if (WorldGenerator.instance == null) return "";

            Heightmap.Biome biome = BiomeAt(position);
            return biome == Heightmap.Biome.None ? "" : Localize("$biome_" + biome.ToString().ToLowerInvariant());
        }

        /// <summary>Metres up to a kilometre, then kilometres - short enough for a narrow column.</summary>
        private static string FormatDistance(float metres)
        {
            // 999.6 is still below 1000 and rounds to "1000 m"; 1234 gives "1.2 km". Invariant
            // culture means the decimal point is always a dot.
            return metres < 1000f
                ? Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture) + " m"
                : (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        private static Text CreateText(Transform parent, string text, Font font, int size, Color color, TextAnchor alignment)
        {
            GameObject obj = new GameObject("Text", typeof(RectTransform), typeof(Text));
            obj.transform.SetParent(parent, false);
            Text label = obj.GetComponent<Text>();
            GUIManager.Instance.ApplyTextStyle(label, font, color, size, true);
            label.alignment = alignment;
            // Text is localised here. Labels do not take raycasts, so they never block clicks or
            // hover on the row beneath them.
            label.text = Localize(text);
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Vertical groups stretch children to full width. Horizontal groups leave widths to each
        /// child's LayoutElement.
        /// </summary>
        private static void SetControl(HorizontalOrVerticalLayoutGroup layout)
        {
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = layout is VerticalLayoutGroup;
            layout.childForceExpandHeight = false;
        }

        private static void AddLayout(GameObject target, float width = -1f, float height = -1f, float flexibleWidth = -1f, float flexibleHeight = -1f)
        {
            // An existing LayoutElement is reused. -1 leaves a value unset, and a minimum equal to
            // the preferred size stops the element from shrinking below it.
            if (!target.TryGetComponent(out LayoutElement element)) element = target.AddComponent<LayoutElement>();
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleWidth = flexibleWidth;
            element.flexibleHeight = flexibleHeight;
        }

        /// <summary>
        /// Null or empty text is passed through without a lookup.
        /// </summary>
        private static string Localize(string text) => string.IsNullOrEmpty(text) ? text : PortalNetworkLocalization.Localize(text);

        /// <summary>Sends the name typed into the text box to the server for this portal.</summary>
        private sealed class RenameReceiver : TextReceiver
        {
            /// <summary>
            /// A copy of the portal taken when the pencil was clicked.
            /// </summary>
            private readonly PortalInfo _portal;

            public RenameReceiver(PortalInfo portal) => _portal = portal;

            /// <summary>
            /// This prefills the text box with the stored name, or an empty one if the name is
            /// null.
            /// </summary>
            public string GetText() => _portal.Name ?? "";

            /// <summary>
            /// The typed text goes only to the server; the list is not changed here.
            /// </summary>
            public void SetText(string text) => PortalNetworkRpc.SendRenameRequest(_portal.Id, text);
        }

        /// <summary>
        /// Each sprite is drawn on first use and cached in its static field. HideAndDontSave keeps
        /// it out of scene saves and unloads.
        /// </summary>
        private static Sprite StarSprite() => _starSprite ?? (_starSprite = PolygonSprite(StarOutline()));
        private static Sprite HomeSprite() => _homeSprite ?? (_homeSprite = PolygonSprite(HomeOutline()));
        private static Sprite PencilSprite() => _pencilSprite ?? (_pencilSprite = PolygonSprite(Scale(PencilOutline())));
        private static Sprite LockSprite() => _lockSprite ?? (_lockSprite = PolygonSprite(Scale(LockOutline())));

        /// <summary>Scales an outline given in fractions of the sprite up to its pixel size.</summary>
        private static Vector2[] Scale(Vector2[] outline)
        {
            // Multiplies each fraction by SpriteSize, 64, so a fraction of 0.5 lands at pixel 32.
            Vector2[] result = new Vector2[outline.Length];
            for (int i = 0; i < outline.Length; i++) result[i] = outline[i] * SpriteSize;
            return result;
        }

        private static Vector2[] StarOutline()
        {
            // Ten points alternate between an outer radius of 0.48 times 64 (30.72 px) and an
            // inner radius of 0.2 times 64 (12.8 px), 36 degrees apart. Starting at 90 degrees
            // puts the first tip straight up.
            Vector2 centre = new Vector2(SpriteSize / 2f, SpriteSize / 2f);
            Vector2[] points = new Vector2[10];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = (90f + i * 36f) * Mathf.Deg2Rad;
                float radius = (i % 2 == 0 ? 0.48f : 0.20f) * SpriteSize;
                points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            return points;
        }

        /// <summary>A slanted pencil, tip at the bottom left.</summary>
        private static Vector2[] PencilOutline() => new[]
        {
            new Vector2(0.06f, 0.06f), new Vector2(0.32f, 0.14f), new Vector2(0.94f, 0.76f), new Vector2(0.76f, 0.94f), new Vector2(0.14f, 0.32f)
        };

        /// <summary>
        /// A padlock, shackle and body as one silhouette. The hole inside the latch closes up too -
        /// a pixel at this size is worth more than the hole is.
        /// </summary>
        private static Vector2[] LockOutline() => new[]
        {
            new Vector2(0.16f, 0.04f), new Vector2(0.84f, 0.04f), new Vector2(0.84f, 0.52f), new Vector2(0.74f, 0.52f), new Vector2(0.74f, 0.72f), new Vector2(0.66f, 0.88f),
            new Vector2(0.50f, 0.94f), new Vector2(0.34f, 0.88f), new Vector2(0.26f, 0.72f), new Vector2(0.26f, 0.52f), new Vector2(0.38f, 0.52f), new Vector2(0.38f, 0.70f),
            new Vector2(0.43f, 0.79f), new Vector2(0.50f, 0.82f), new Vector2(0.57f, 0.79f), new Vector2(0.62f, 0.70f), new Vector2(0.62f, 0.52f), new Vector2(0.16f, 0.52f)
        };

        /// <summary>A house with a pointed roof and a door.</summary>
        private static Vector2[] HomeOutline() => new[]
        {
            new Vector2(0.18f, 0.04f), new Vector2(0.42f, 0.04f), new Vector2(0.42f, 0.32f), new Vector2(0.58f, 0.32f), new Vector2(0.58f, 0.04f), new Vector2(0.82f, 0.04f),
            new Vector2(0.82f, 0.50f), new Vector2(0.96f, 0.50f), new Vector2(0.50f, 0.94f), new Vector2(0.04f, 0.50f), new Vector2(0.18f, 0.50f)
        }.Select(point => point * SpriteSize).ToArray();

        /// <summary>Rasterises an outline into a sprite, four coverage samples a pixel either way.</summary>
        private static Sprite PolygonSprite(Vector2[] points)
        {
            // 4 by 4 gives 16 samples per pixel. 8 hits give an alpha of 255 times 8 divided by
            // 16, which is 127 after integer division.
            const int samples = 4;
            Texture2D texture = new Texture2D(SpriteSize, SpriteSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };

            // Pixels are stored row by row from y = 0, which Unity treats as the bottom row. The
            // colour is white, so the Image colour tints the icon.
            Color32[] pixels = new Color32[SpriteSize * SpriteSize];
            for (int y = 0; y < SpriteSize; y++)
            {
                for (int x = 0; x < SpriteSize; x++)
                {
                    int hit = 0;
                    for (int sy = 0; sy < samples; sy++)
                    {
                        for (int sx = 0; sx < samples; sx++)
                        {
                            if (InPolygon(new Vector2(x + (sx + 0.5f) / samples, y + (sy + 0.5f) / samples), points)) hit++;
                        }
                    }
                    byte alpha = (byte)(255 * hit / (samples * samples));
                    pixels[y * SpriteSize + x] = new Color32(255, 255, 255, alpha);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();

            // The sprite covers the whole texture and is pivoted at its centre.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, SpriteSize, SpriteSize), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// An even-odd test: each polygon edge crossed by a horizontal ray to the right of the
        /// point flips inside. Horizontal edges never pass the first check, so the division cannot
        /// be by zero.
        /// </summary>
        private static bool InPolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                if (polygon[i].y > point.y != polygon[j].y > point.y &&
                    point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// What a row in the list knows about its portal. Built once from the same pass as the
        /// labels, so a filter or a grouping never reads the names a second time over.
        /// </summary>
        private readonly struct RowData
        {
            /// <summary>
            /// Filled once per portal in Rebuild and read by the filter, the grouping and the sort.
            /// </summary>
            public readonly PortalInfo Portal;
            public readonly bool Current;
            public readonly bool Favourite;
            public readonly string Label;

            public RowData(PortalInfo portal, bool current, bool favourite, string label)
            {
                Portal = portal;
                Current = current;
                Favourite = favourite;
                Label = label;
            }
        }

        /// <summary>
        /// Lights the map pin for whichever portal the cursor is over, and takes it back off when
        /// the cursor leaves or the row goes away.
        /// </summary>
        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// The portal id, set by CreateRow when the row is built.
            /// </summary>
            public ZDOID Portal;

            public void OnPointerEnter(PointerEventData eventData) => PortalMapPicker.Highlight(Portal);
            public void OnPointerExit(PointerEventData eventData) => PortalMapPicker.Unhighlight(Portal);
            /// <summary>
            /// Disabling also unlights the pin, which covers rows cleared by Rebuild or a panel
            /// hidden while the cursor was on a row.
            /// </summary>
            private void OnDisable() => PortalMapPicker.Unhighlight(Portal);
        }
    }
}
