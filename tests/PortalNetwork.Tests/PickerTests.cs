// The map picker, its list panel, favourites and going back, and the rules under them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PortalNetwork.Map;
using PortalNetwork.Portals;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PortalNetwork.Tests
{
    public class PickerTests
    {
        // Three portals of player 1 (the host): two in the meadows 200 m apart, one in the black forest to the north.
        private static readonly Vector3 A = Vector3.zero, B = new Vector3(200f, 0f, 0f), C = new Vector3(0f, 0f, 1300f);

        /// <summary>
        /// The host starts 50 m north of Alpha. Player id 1L marks all three portals as the host's.
        /// One frame is stepped before the player is returned.
        /// </summary>
        private static Player World()
        {
            Player player = GameHost.StartHost(new Vector3(0f, 0f, 50f));
            foreach (var (at, tag) in new[] { (A, "Alpha"), (B, "Bravo"), (C, "Charlie") })
                GameHost.PlacePortal(at, Quaternion.identity, tag, 1L);
            Frames.Step();
            return player;
        }

        // Walks away and into the portal; the picker opens and is styled on the next frame.
        private static void Enter(Player player, Vector3 portal)
        {
            player.transform.position = portal + new Vector3(0f, 0f, 20f);
            Frames.Step();
            player.transform.position = portal;
            Frames.Run(2);
        }

        /// <summary>
        /// Only active children are counted, so lines the search or grouping has hidden are left
        /// out.
        /// </summary>
        private static Transform Content => Panel("List/Viewport/Content");
        private static List<Transform> Shown()
        {
            var shown = new List<Transform>();
            for (int i = 0; i < Content.childCount; i++)
                if (Content.GetChild(i).gameObject.activeSelf) shown.Add(Content.GetChild(i));
            return shown;
        }
        /// <summary>
        /// A "Row" holds its label in its second child. Group headers and the no-match line hold
        /// their text directly. Row matches by prefix because labels carry the biome, as in "Bravo
        /// (Meadows)".
        /// </summary>
        private static string Text(Transform line) => (line.name == "Row" ? line.GetChild(1) : line).GetComponentInChildren<Text>().text;
        private static string[] Lines() => Shown().Select(Text).ToArray();
        private static Transform Row(string name) => Shown().Single(r => r.name == "Row" && Text(r).StartsWith(name));
        /// <summary>
        /// The list panel is a child of the large map's root named PortalNetwork_PortalList. The
        /// Panel paths below are relative to it.
        /// </summary>
        private static Transform Panel(string path) => Minimap.instance.m_largeRoot.transform.Find("PortalNetwork_PortalList/" + path);
        /// <summary>
        /// Portal pins are the Icon4 pins. Single fails if the named pin is missing or appears
        /// twice.
        /// </summary>
        private static Minimap.PinData Pin(string name) => Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.Icon4 && p.m_name == name);

        private static void Click(Vector3 world)
        {
            // Converts the world point to screen space and clicks there with the left mouse button
            // for one frame.
            Input.SetMousePosition(Minimap.instance.WorldToScreenPoint(world));
            ModHost.Press(KeyCode.Mouse0);
        }

        // Landed a step in front of the portal (north: they face that way), one metre up, with the map closed.
        private static void AssertArrived(Player player, Vector3 portal)
        {
            // Portals placed with Quaternion.identity face north (+z). The arrival must therefore
            // have exactly x 0 and y +1, with z between 1 and 2 m.
            Vector3 offset = player.transform.position - portal;
            Assert.True(offset.x == 0f && offset.y == 1f && offset.z >= 1f && offset.z <= 2f, $"at {player.transform.position}");
            Assert.False(PortalMapPicker.IsActive);
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        }

        [Fact]
        public void Entering_a_portal_opens_the_picker_with_a_pin_and_row_per_portal_and_dims_other_pins()
        {
            using var mod = ModHost.Load("[Map]\nPickerOtherIconOpacity = 0.25\n");
            Player player = World();
            // Index 2 is Charlie, the third portal placed, as the home-colour check on Charlie
            // below confirms.
            ZDOMan.instance.m_portalObjects[2].Set(PortalRegistry.HomeKey, true);
            // A non-portal pin, used to see the picker dim the other pins and later restore them.
            Minimap.PinData camp = Minimap.instance.AddPin(new Vector3(50f, 0f, 50f), Minimap.PinType.Icon0, "camp", true, false);

            Enter(player, A);

            Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
            Assert.Equal(A, Minimap.instance.m_mapCenter);
            Assert.Equal(new[] { A, B, C }, new[] { "Alpha", "Bravo", "Charlie" }.Select(n => Pin(n).m_pos));
            Assert.Equal(PortalPinStyle.PortalColor, Pin("Bravo").m_iconElement.color);
            Assert.Equal(PortalPinStyle.HomeColor, Pin("Charlie").m_iconElement.color);
            // Pins that are not portals are dimmed to the configured opacity of 0.25.
            Assert.Equal(0.25f, camp.m_iconElement.color.a, 3);
            // The home first, then the portal the player stands in, then the others by name.
            Assert.Equal(new[] { "Charlie (Black Forest)", "Alpha (Meadows)", "Bravo (Meadows)" }, Lines());
            // The third child of a row shows the distance from the current portal: Alpha to Bravo
            // is 200 m.
            Assert.Equal("200 m", Row("Bravo").GetChild(2).GetComponent<Text>().text);
        }

        [Fact]
        public void A_pin_click_a_row_click_and_a_gamepad_confirm_each_travel_record_the_trip_and_close_the_map()
        {
            using var mod = ModHost.Load();
            Player player = World();
            Minimap.PinData camp = Minimap.instance.AddPin(new Vector3(50f, 0f, 50f), Minimap.PinType.Icon0, "camp", true, false);

            Enter(player, A);
            Click(B);
            AssertArrived(player, B);
            // The trip from Alpha to Bravo is recorded, so go back from Bravo leads to Alpha.
            Assert.True(PortalFavourites.TryGetGoBackKey(B, out string back) && back == PortalFavourites.Key(A));
            // Once the map closes, every portal pin is removed and the camp pin's alpha is back to
            // 1.
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Icon4);
            Assert.Equal(1f, camp.m_iconElement.color.a);

            Enter(player, B);
            // A row's second child is the button that travels.
            Row("Charlie").GetChild(1).GetComponent<Button>().Click();
            AssertArrived(player, C);

            // Without a mouse the map's centre is the pointer.
            Enter(player, C);
            Minimap.instance.m_mapCenter = A;
            ModHost.Press(KeyCode.JoystickButton0);
            AssertArrived(player, A);
            // The last trip ran from Charlie to Alpha, so go back from Alpha now leads to Charlie.
            Assert.True(PortalFavourites.TryGetGoBackKey(A, out back) && back == PortalFavourites.Key(C));
        }

        [Fact]
        public void The_list_searches_groups_by_the_saved_buttons_and_lights_pin_and_row_for_each_other()
        {
            using var mod = ModHost.Load();
            Player player = World();
            Enter(player, A);
            InputField search = Panel("Search").GetComponent<InputField>();

            // The search trims spaces and ignores case: " brav " finds "Bravo".
            search.text = " brav ";
            Assert.Equal(new[] { "Bravo (Meadows)" }, Lines());
            search.text = "nowhere";
            Assert.Equal(new[] { "No portal matches the search" }, Lines());
            // An empty search restores the full list before grouping is tried.
            search.text = "";

            // The first grouping button puts biome headers above their portals. The second adds
            // distance to the headers: Alpha's group is "Here", and Charlie, 1300 m north, is "1.3
            // km N".
            Panel("Grouping").GetChild(0).GetComponent<Button>().Click();
            Assert.Equal(new[] { "Meadows", "Alpha (Meadows)", "Bravo (Meadows)", "Black Forest", "Charlie (Black Forest)" }, Lines());
            Panel("Grouping").GetChild(1).GetComponent<Button>().Click();
            Assert.Equal(new[] { "Meadows · Here", "Alpha (Meadows)", "Bravo (Meadows)", "Black Forest · 1.3 km N", "Charlie (Black Forest)" }, Lines());
            // Both grouping buttons write their setting to the config file, so the choices are
            // saved.
            Assert.Contains("GroupByBiome = true", File.ReadAllText(mod.ConfigPath));
            Assert.Contains("GroupByDistance = true", File.ReadAllText(mod.ConfigPath));

            // The pointer on a row lights its pin; on a pin it tints the pin's row.
            EventSystem.current.PointAt(Row("Bravo").gameObject);
            Frames.Step();
            // Pointing at a row lights its pin: the portal colour blended 45% towards white.
            Assert.Equal(Color.Lerp(PortalPinStyle.PortalColor, Color.white, 0.45f), Pin("Bravo").m_iconElement.color);
            // The lit pin is drawn on top, also when another portal pin was lit before it.
            EventSystem.current.PointAt(Row("Alpha").gameObject);
            Frames.Step();
            EventSystem.current.PointAt(Row("Bravo").gameObject);
            Frames.Step();
            // The lit pin is moved to the last sibling index.
            Assert.Equal(Pin("Bravo").m_uiElement.parent.childCount - 1, Pin("Bravo").m_uiElement.GetSiblingIndex());
            EventSystem.current.PointAt(null);
            // With no row pointed at, the mouse over Charlie's pin returns Bravo's pin to its base
            // colour. It tints Charlie's row to alpha 0.25 and leaves Bravo's row clear.
            Input.SetMousePosition(Minimap.instance.WorldToScreenPoint(C));
            Frames.Step();
            Assert.Equal(PortalPinStyle.PortalColor, Pin("Bravo").m_iconElement.color);
            Assert.Equal(0.25f, Row("Charlie").GetComponent<Image>().color.a);
            Assert.Equal(Color.clear, Row("Bravo").GetComponent<Image>().color);
        }

        [Fact]
        public void A_star_makes_a_favourite_that_sorts_first_is_ringed_on_the_map_and_is_kept_per_character_and_world()
        {
            using var mod = ModHost.Load();
            Player player = World();
            Enter(player, A);

            // No home is set here. The portal stood in stays first and the favourite comes right
            // after it, ahead of the others by name.
            Row("Charlie").Find("Star").GetComponent<Button>().Click();
            Frames.Step();
            Assert.Equal(new[] { "Alpha (Meadows)", "Charlie (Black Forest)", "Bravo (Meadows)" }, Lines());
            Assert.Equal(PortalPinStyle.FavouriteColor, Row("Charlie").Find("Star").GetComponent<Image>().color);
            Transform ring = Pin("Charlie").m_uiElement.Find("PortalNetwork_FavouriteRing");
            Assert.True(ring.gameObject.activeSelf);
            // Only favourites get a ring object; Bravo's pin has none at all.
            Assert.Null(Pin("Bravo").m_uiElement.Find("PortalNetwork_FavouriteRing"));

            // Another world, or another character, has favourites of its own.
            ZNet.World.m_uid++;
            Assert.Empty(PortalFavourites.GetFavourites());
            ZNet.World.m_uid--;
            Assert.Equal(new[] { PortalFavourites.Key(C) }, PortalFavourites.GetFavourites());
            Player.m_localPlayer = new GameObject("Other", typeof(Player)).GetComponent<Player>();
            Assert.Empty(PortalFavourites.GetFavourites());
            Player.m_localPlayer = player;

            // A second star click removes the favourite. The list returns to name order, and the
            // ring is kept but deactivated.
            Row("Charlie").Find("Star").GetComponent<Button>().Click();
            Frames.Step();
            Assert.Equal(new[] { "Alpha (Meadows)", "Bravo (Meadows)", "Charlie (Black Forest)" }, Lines());
            Assert.False(ring.gameObject.activeSelf);
        }

        [Fact]
        public void After_a_trip_the_go_back_button_and_the_B_key_over_a_portal_or_in_the_picker_return()
        {
            using var mod = ModHost.Load();
            Player player = World();
            Enter(player, A);
            // Before any trip the go-back button cannot be pressed.
            Assert.False(Panel("Button").GetComponent<Button>().interactable);
            Row("Bravo").GetChild(1).GetComponent<Button>().Click();

            Enter(player, B);
            Button goBack = Panel("Button").GetComponent<Button>();
            // The button names the start of the last trip, with its biome.
            Assert.Equal("Go back to Alpha (Meadows)", goBack.GetComponentInChildren<Text>().text);
            goBack.Click();
            AssertArrived(player, A);

            // Hovering Alpha after the trip back, B returns along the last trip to Bravo. The
            // hover is then cleared so the next B press counts as in the picker.
            player.SetHover(Resources.FindObjectsOfTypeAll<TeleportWorld>().Single(p => p.transform.position == A).gameObject);
            ModHost.Press(KeyCode.B);
            AssertArrived(player, B);
            player.SetHover(null);

            Enter(player, B);
            ModHost.Press(KeyCode.B);
            AssertArrived(player, A);
        }

        [Fact]
        public void A_click_takes_the_nearest_pin_in_reach_and_elsewhere_on_the_list_or_on_its_own_pin_does_nothing()
        {
            using var mod = ModHost.Load();
            Player player = World();
            // A portal far to the west, whose pin lies under the list panel on screen.
            GameHost.PlacePortal(new Vector3(-3000f, 0f, 0f), Quaternion.identity, "Under the list", 1L);
            Enter(player, A);
            int pins = Minimap.instance.m_pins.Count;

            // The clicks fall under the list, on empty map, and at x = 90. The last is 90 m from
            // Alpha but 110 m from Bravo, so it takes Alpha's pin, the portal stood in, and
            // nothing happens.
            Click(new Vector3(-3000f, 0f, 0f));
            Click(new Vector3(0f, 0f, -600f));
            Click(new Vector3(90f, 0f, 0f));
            Assert.True(PortalMapPicker.IsActive);
            Assert.Equal(A, player.transform.position);
            // The clicks add no pins.
            Assert.Equal(pins, Minimap.instance.m_pins.Count);

            // Both pins are in reach; Bravo's is nearer.
            Click(new Vector3(120f, 0f, 0f));
            AssertArrived(player, B);
        }

        [Fact]
        public void Typing_in_the_search_box_leaves_the_map_and_go_back_keys_alone()
        {
            using var mod = ModHost.Load();
            Player player = World();
            Enter(player, A);
            Row("Bravo").GetChild(1).GetComponent<Button>().Click();
            Enter(player, B);

            // With the search field focused, M and B are typed into it rather than acted on.
            Panel("Search").GetComponent<InputField>().ActivateInputField();
            ModHost.Press(KeyCode.M);
            ModHost.Press(KeyCode.B);
            Assert.True(PortalMapPicker.IsActive);
            Assert.Equal(B, player.transform.position);
        }

        [Fact]
        public void A_player_who_may_not_travel_gets_the_games_message_and_no_picker()
        {
            using var mod = ModHost.Load();
            Player player = World();
            // The game's own teleport check fails, so its message is shown and the picker never
            // opens.
            player.CarriesRestrictedItems = true;
            Enter(player, A);
            Assert.False(PortalMapPicker.IsActive);
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            Assert.Equal("$msg_noteleport", player.LastMessage);
        }

        [Fact]
        public void Go_back_leads_to_the_other_end_of_the_last_trip_or_else_its_arrival_and_never_to_here()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost();
            Assert.False(PortalFavourites.TryGetGoBackKey(A, out _));
            // After a trip from A to B, go back from B leads to A, the other end. From C, which is
            // neither end, it leads to B, the arrival.
            PortalFavourites.RecordTrip(A, B);
            Assert.True(PortalFavourites.TryGetGoBackKey(B, out string key) && key == PortalFavourites.Key(A));
            Assert.True(PortalFavourites.TryGetGoBackKey(C, out key) && key == PortalFavourites.Key(B));
            // Two portals on the same whole metre are one to the memory.
            PortalFavourites.RecordTrip(A, new Vector3(0.3f, 0f, 0f));
            Assert.False(PortalFavourites.TryGetGoBackKey(A, out _));
        }

        [Fact]
        public void Distance_groups_chain_over_the_ground_nearest_first_and_compass_words_wrap_to_north()
        {
            // 80 m links; the last link is 80 m over the ground, 300 m up.
            Vector3[] points = { new Vector3(1000f, 0f, 0f), new Vector3(1080f, 0f, 0f), new Vector3(1160f, 300f, 0f), new Vector3(0f, 50f, 90f) };
            // Every point is reported as Meadows, so only distance splits the groups, with the 100
            // m argument as the link reach. Points 0 to 2 chain at 80 m over the ground despite
            // the 300 m climb. Point 3 is alone and, nearest the origin, comes first.
            var groups = PortalGroups.Build(points, p => p, _ => Heightmap.Biome.Meadows, false, true, Vector3.zero, 100f);
            Assert.Equal(new[] { new[] { points[3] }, points.Take(3).ToArray() }, groups.Select(g => g.Items.ToArray()));

            Assert.Equal("$portalnetwork_dir_e", PortalGroups.DirectionToken(Vector3.zero, new Vector3(10f, 0f, 0f)));
            // (-1, 0, 10) lies just west of north, near 354°, and still reads as north.
            Assert.Equal("$portalnetwork_dir_n", PortalGroups.DirectionToken(Vector3.zero, new Vector3(-1f, 0f, 10f)));
        }
    }
}
