// The per-frame work (ping, player icons, portal looks, key handling, saving) and the rules under it.
using System.Linq;
using PortalNetwork.Core;
using PortalNetwork.Portals;
using UnityEngine;
using Xunit;

namespace PortalNetwork.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// The tolerance is 1 cm, so float drift from easing or raycasting still passes while any
        /// real miss fails.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

        [Fact]
        public void P_pings_the_looked_at_ground_or_the_players_place_when_looking_at_the_sky()
        {
            using var mod = ModHost.Load();
            Player player = GameHost.StartHost(new Vector3(10f, 0f, 20f));
            player.m_lookPitch = 45f;
            Frames.Step();
            ModHost.Press(KeyCode.P);
            // At a pitch of 45 the ping lands 1.8 m ahead of the player along z, with the same x
            // and ground height.
            AssertNear(new Vector3(10f, 0f, 21.8f), Chat.instance.LastPing);

            // A negative pitch is the sky case, so the ping is expected back on the player's own
            // position, and both presses count as pings.
            player.m_lookPitch = -30f;
            Frames.Step();
            ModHost.Press(KeyCode.P);
            AssertNear(player.transform.position, Chat.instance.LastPing);
            Assert.Equal(2, Chat.instance.PingCount);
        }

        [Fact]
        public void Another_players_icon_eases_over_the_set_seconds_after_a_teleport_and_snaps_with_zero()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost();
            ZNetPeer peer = GameHost.Server.AddRemotePeer(7L, "ann-host", "Ann", 70L, new Vector3(100f, 0f, 0f));
            // The pin tracks the peer's character ZDO, so moving that ZDO is what the minimap sees
            // as a teleport.
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            Frames.Step();
            Minimap.PinData pin = Minimap.instance.m_playerPins.Single();

            character.SetPosition(new Vector3(3100f, 0f, 0f));
            Frames.Step();
            AssertNear(new Vector3(130f, 0f, 0f), pin.m_pos); // 3000 m over 2 s: 30 m a frame
            // With 30 m a frame, 99 frames cover 2970 m, so the pin is still short of 3100 here
            // and only the hundredth step lands it exactly.
            Frames.Run(98);
            Assert.True(pin.m_pos.x < 3100f);
            Frames.Step();
            AssertNear(new Vector3(3100f, 0f, 0f), pin.m_pos);

            // With zero seconds the pin has no time to ease, so a jump back of 3000 m shows at
            // once in the next frame.
            PortalNetworkPlugin._playerIconTeleportSeconds.Value = 0f;
            character.SetPosition(new Vector3(100f, 0f, 0f));
            Frames.Step();
            AssertNear(new Vector3(100f, 0f, 0f), pin.m_pos);
        }

        [Fact]
        public void Walking_and_another_player_taking_the_same_list_place_are_not_eased()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost();
            ZNetPeer ann = GameHost.Server.AddRemotePeer(7L, "ann-host", "Ann", 70L, new Vector3(100f, 0f, 0f));
            Frames.Step();
            Minimap.PinData pin = Minimap.instance.m_playerPins.Single();

            // An 80 m move in one frame counts as walking, so the pin follows straight away rather
            // than easing.
            ZDOMan.instance.GetZDO(ann.m_characterID).SetPosition(new Vector3(180f, 0f, 0f));
            Frames.Step();
            AssertNear(new Vector3(180f, 0f, 0f), pin.m_pos);

            // Ann leaves and Bob, far away, joins in the same frame: the pin is Bob's at once.
            GameHost.Server.AddRemotePeer(8L, "bob-host", "Bob", 80L, new Vector3(3000f, 0f, 0f));
            GameHost.Server.m_players.RemoveAll(p => p.m_name == "Ann");
            Frames.Step();
            // The same pin object is reused for Bob, so the easing state must not carry over from
            // Ann, or Bob's pin would slide in from 100 m instead of sitting at 3000 m.
            Assert.Same(pin, Minimap.instance.m_playerPins.Single());
            Assert.Equal("Bob", pin.m_name);
            AssertNear(new Vector3(3000f, 0f, 0f), pin.m_pos);
        }

        [Fact]
        public void An_unlinked_placed_portal_glows_connected_and_shows_its_effect_while_a_teleportable_player_is_near()
        {
            using var mod = ModHost.Load();
            Player player = GameHost.StartHost(new Vector3(0f, 0f, 3f));
            // An empty name links to no other portal, so any glow here comes from the mod and not
            // from a matched pair.
            TeleportWorld portal = GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "", 1L);
            Frames.Step();
            Assert.True(portal.HaveTarget());
            Assert.True(portal.TargetFound());
            Assert.Equal(portal.m_colorTargetfound, portal.m_model.material.GetColor("_EmissionColor"));
            Assert.True(portal.m_target_found.activeSelf);

            // Restricted items make the player unable to teleport, so the found-target effect is
            // hidden even though the player stands in the same place.
            player.CarriesRestrictedItems = true;
            Frames.Step();
            Assert.False(portal.m_target_found.activeSelf);

            player.CarriesRestrictedItems = false;
            // At 30 m the player is out of range, so the effect stays off even with teleporting
            // allowed again.
            player.transform.position = new Vector3(0f, 0f, 30f);
            Frames.Step();
            Assert.False(portal.m_target_found.activeSelf);

            // A portal that isn't placed (no world object) keeps the game's own answer.
            Assert.False(new GameObject("ghost").AddComponent<TeleportWorld>().HaveTarget());
        }

        [Fact]
        public void H_over_a_portal_cancels_the_games_H_button_and_a_held_Alt_H_skips_the_debug_key()
        {
            using var mod = ModHost.Load();
            Player player = GameHost.StartHost();
            TeleportWorld here = GameHost.PlacePortal(new Vector3(0f, 0f, 4f), Quaternion.identity, "a", 1L);
            // The far portal is marked as home so that pressing H over a portal has a destination
            // to ask for.
            GameHost.PlacePortal(new Vector3(500f, 0f, 0f), Quaternion.identity, "b", 1L)
                .GetComponent<ZNetView>().GetZDO().Set(PortalRegistry.HomeKey, true);

            Player.m_debugMode = true;
            // With Alt held, H belongs to the set-home combo, so the game's debug key handler must
            // not run and debug mode must stay on.
            ModHost.Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.Equal(0, player.DebugKeyCount);
            Assert.True(Player.m_debugMode);

            // Plain H with nothing hovered reaches the game as usual, running the debug key once
            // and raising the Hide button.
            Input.SetKey(KeyCode.H, true);
            Frames.Step();
            Assert.Equal(1, player.DebugKeyCount);
            Assert.True(ZInput.GetButtonDown("Hide"));
            Input.SetKey(KeyCode.H, false);
            Frames.Step();

            player.SetHover(here.gameObject);
            Frames.Step(); // the home is asked for while a portal is hovered
            Input.SetKey(KeyCode.H, true);
            Frames.Step();
            // While a portal is hovered the same H press is taken by the mod, so the game's Hide
            // button reads as not pressed.
            Assert.False(ZInput.GetButtonDown("Hide"));
        }

        [Fact]
        public void A_key_alone_gives_way_to_the_same_key_with_its_modifier_held()
        {
            using var mod = ModHost.Load();
            KeyBinding home = PortalNetworkPlugin._travelHomeKey, setHome = PortalNetworkPlugin._setHomeKey;

            Input.SetKey(KeyCode.H, true);
            // With H alone the home key wins; once Right Alt is added, the Alt-modified set-home
            // binding takes over and the bare binding gives way.
            Assert.True(home.IsHeld());
            Assert.False(setHome.IsHeld());
            Input.SetKey(KeyCode.RightAlt, true);
            Assert.False(home.IsHeld());
            Assert.True(setHome.IsHeld());
            Input.SetKey(KeyCode.LeftControl, true); // extra modifiers don't stop a combo
            Assert.True(setHome.IsHeld());
            Frames.Step();
            // AnyComboDown only turns true after a frame step, so the combo state is read once per
            // frame.
            Assert.True(KeyBinding.AnyComboDown());
        }

        [Fact]
        public void PrepareSave_saves_the_tracked_portals_with_the_rest()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost();
            ZDO a = GameHost.PlacePortal(new Vector3(10f, 0f, 0f), Quaternion.identity, "a", 1L).GetComponent<ZNetView>().GetZDO();
            ZDO b = GameHost.PlacePortal(new Vector3(20f, 0f, 0f), Quaternion.identity, "b", 1L).GetComponent<ZNetView>().GetZDO();
            // The first save is taken before the character moves; nothing touches a or b
            // afterwards, yet the second save must still hold them next to the moved character
            // ZDO.
            ZDOMan.instance.PrepareSave();
            Frames.Step(); // the player's character moves its ZDO

            ZDOMan.instance.PrepareSave();
            Assert.Contains(a, ZDOMan.instance.LastSave);
            Assert.Contains(b, ZDOMan.instance.LastSave);
            Assert.Contains(ZDOMan.instance.GetZDO(ZNet.instance.LocalPlayerCharacterID), ZDOMan.instance.LastSave);
        }
    }
}
