// Home, visibility, names, portal icons, map key hints, hover text; and the server's rules they rest on.
using System.Linq;
using Jotunn.Managers;
using PortalNetwork.Home;
using PortalNetwork.Patches;
using PortalNetwork.Portals;
using TMPro;
using UnityEngine;
using Xunit;

namespace PortalNetwork.Tests
{
    public class PortalTests
    {
        /// <summary>
        /// The portal's ZDO, where home, name lock, tag and visibility are stored.
        /// </summary>
        private static ZDO Zdo(TeleportWorld portal) => portal.GetComponent<ZNetView>().GetZDO();

        private static Transform Named(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
                if (Named(root.GetChild(i), name) is Transform found && found != null) return found;
            return null;
        }

        private static Transform Ui(string name) => Named(Minimap.instance.m_largeRoot.transform, name);

        // A request from a remote peer, as the server receives it.
        private static void Deliver(long sender, string rpc, ZDOID portal, object value)
        {
            // The package carries the portal id, then one value written as a bool, an int or a
            // string by its type. RunAs has the server deliver it as if sent by that peer.
            var package = new ZPackage();
            package.Write(portal);
            if (value is bool b) package.Write(b); else if (value is int i) package.Write(i); else package.Write((string)value);
            ZNet.RunAs(GameHost.Server, () => ZRoutedRpc.instance.DeliverFrom(sender, rpc, package));
        }

        // How many portals the server lists for a remote peer.
        private static int ListedFor(ZNetPeer peer)
        {
            var request = new ZPackage();
            request.Write(1);
            ZNet.RunAs(GameHost.Server, () => ZRoutedRpc.instance.DeliverFrom(peer.m_uid, "RPC_PortalNetwork_RequestList", request));
            // The newest List reply in the peer's inbox is read. The first int is skipped and the
            // second is taken as the number of portals listed.
            var reply = (ZPackage)peer.Inbox.Last(call => call.Method == "RPC_PortalNetwork_List").Args[0];
            reply.SetPos(0);
            reply.ReadInt();
            return reply.ReadInt();
        }

        private static int PortalPins() => Minimap.instance.m_pins.Count(pin => pin.m_type == Minimap.PinType.Icon4);

        [Fact]
        public void Alt_H_sets_and_clears_the_home_H_travels_there_and_a_non_admin_peer_changes_nothing()
        {
            using var mod = ModHost.Load();
            Player host = GameHost.StartHost(new Vector3(0f, 0f, 10f));
            TeleportWorld home = GameHost.PlacePortal(new Vector3(20f, 0f, 0f), Quaternion.identity, "barn", 1L);
            TeleportWorld other = GameHost.PlacePortal(new Vector3(-20f, 0f, 0f), Quaternion.identity, "mine", 1L);
            host.SetHover(home.gameObject);

            // Alt+H on the hovered portal sets the home flag and HomePortal's record. A second
            // press clears both.
            ModHost.Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.True(Zdo(home).GetBool(PortalRegistry.HomeKey, false));
            Assert.True(HomePortal.IsHome(Zdo(home).m_uid));
            ModHost.Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.False(Zdo(home).GetBool(PortalRegistry.HomeKey, false));
            Assert.False(HomePortal.HasHome);

            // The home is set again. H over the other portal then carries the host to within 3 m
            // of the home.
            ModHost.Press(KeyCode.H, KeyCode.LeftAlt);
            host.SetHover(other.gameObject);
            ModHost.Press(KeyCode.H);
            Assert.True(Vector3.Distance(home.transform.position, host.transform.position) < 3f);

            // A remote peer that is not an admin and did not build the portal. Its SetHome request
            // changes neither portal.
            ZNetPeer stranger = GameHost.Server.AddRemotePeer(100L, "stranger", "Stranger", 9L, Vector3.zero);
            Deliver(stranger.m_uid, PortalOwnership.SetHomeRpc, Zdo(other).m_uid, true);
            Assert.False(Zdo(other).GetBool(PortalRegistry.HomeKey, false));
            Assert.True(Zdo(home).GetBool(PortalRegistry.HomeKey, false));
            Assert.True(HomePortal.IsHome(Zdo(home).m_uid));
        }

        [Fact]
        public void Shift_use_by_the_builder_makes_the_portal_private_to_others_but_not_to_the_builder()
        {
            using var mod = ModHost.Load();
            // Admin rights are off, so the builder's rights can come only from owning the portal.
            SynchronizationManager.Instance.PlayerIsAdmin = false;
            GameHost.StartDedicated();
            ZNetPeer other = GameHost.Server.AddRemotePeer(100L, "other", "Other", 3L, Vector3.zero);
            // The client's player id 2L matches the portal's builder id.
            Player builder = GameHost.JoinClient(new Vector3(0f, 0f, 10f), "Builder", 2L);
            TeleportWorld portal = GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 2L);
            Assert.Equal(1, ListedFor(other));

            builder.SetHover(portal.gameObject);
            // Shift+E by the builder makes the portal private. The other peer's list drops to
            // zero, and no rename box opens.
            ModHost.Press(KeyCode.E, KeyCode.LeftShift);
            Assert.Equal(0, ListedFor(other));
            Assert.False(TextInput.IsVisible());

            // The builder, standing at the now private portal, still gets its pin.
            builder.transform.position = Vector3.zero;
            Frames.Step();
            Assert.Equal(1, PortalPins());
        }

        [Fact]
        public void A_locked_name_stops_a_strangers_rename_while_the_owner_locks_and_renames_from_the_list()
        {
            using var mod = ModHost.Load();
            SynchronizationManager.Instance.PlayerIsAdmin = false;
            GameHost.StartDedicated();
            Player owner = GameHost.JoinClient(new Vector3(0f, 0f, 10f), "Owner", 2L, "owner");
            TeleportWorld portal = GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 2L);
            owner.transform.position = Vector3.zero;
            Frames.Step();

            // The owner clicks the list panel's lock and rename buttons. The name is locked and
            // still renamed, since the owner is allowed both.
            Ui("NameLock").GetComponent<UnityEngine.UI.Button>().Click();
            Assert.True(Zdo(portal).GetBool(PortalRegistry.NameLockKey, false));
            Frames.Step();
            Ui("Rename").GetComponent<UnityEngine.UI.Button>().Click();
            TextInput.instance.Submit("farm");
            Assert.Equal("farm", Zdo(portal).GetString(ZDOVars.s_tag, ""));

            // M closes the map before a second client joins. The locked name refuses the
            // stranger's rename box and shows the lock message.
            ModHost.Press(KeyCode.M);
            Player stranger = GameHost.JoinClient(new Vector3(0f, 0f, 10f), "Stranger", 3L, "stranger");
            stranger.SetHover(portal.gameObject);
            ModHost.Press(KeyCode.E);
            Assert.False(TextInput.IsVisible());
            Assert.Equal("$portalnetwork_name_locked", stranger.LastMessage);
        }

        [Fact]
        public void P_with_the_large_map_open_shows_and_hides_the_portal_icons()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost(new Vector3(0f, 0f, 10f));
            GameHost.PlacePortal(new Vector3(50f, 0f, 0f), Quaternion.identity, "barn", 1L);
            GameHost.PlacePortal(new Vector3(-50f, 0f, 0f), Quaternion.identity, "mine", 1L);

            // P does nothing while the large map is closed. With it open, P shows both portal pins
            // and a second press hides them.
            ModHost.Press(KeyCode.P);
            Assert.Equal(0, PortalPins());
            ModHost.Press(KeyCode.M);
            ModHost.Press(KeyCode.P);
            Assert.Equal(2, PortalPins());
            ModHost.Press(KeyCode.P);
            Assert.Equal(0, PortalPins());
        }

        /// <summary>
        /// Collects the key text of the children named key_bkg, in order, so a hint with a modifier
        /// yields two entries.
        /// </summary>
        private static string[] HintKeys(Transform hint) => Enumerable.Range(0, hint.childCount).Select(hint.GetChild)
            .Where(child => child.name == "key_bkg").Select(child => child.Find("Key").GetComponent<TextMeshProUGUI>().text).ToArray();

        [Fact]
        public void Map_key_hints_show_the_keys_that_apply_and_follow_a_changed_binding()
        {
            using var mod = ModHost.Load();
            Player host = GameHost.StartHost(new Vector3(0f, 0f, 10f));
            GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 1L);

            ModHost.Press(KeyCode.M);
            // Away from any portal the map shows the P hint for portal icons and hides the
            // set-home hint.
            Assert.Equal(new[] { "P" }, HintKeys(Ui("PortalNetwork_TogglePortalIcons")));
            Assert.False(Ui("PortalNetwork_SetHome").gameObject.activeSelf);

            // Standing at the portal swaps the hints: set-home shows, while the icon and
            // travel-home hints are hidden.
            host.transform.position = Vector3.zero;
            Frames.Run(2);
            Transform setHome = Ui("PortalNetwork_SetHome");
            Assert.False(Ui("PortalNetwork_TogglePortalIcons").gameObject.activeSelf);
            Assert.False(Ui("PortalNetwork_TravelHome").gameObject.activeSelf);
            Assert.Equal("Set as home", setHome.Find("Label").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(new[] { "Left Alt", "H" }, HintKeys(setHome));

            // Rebinding the set-home key to J updates the hint after one frame, keeping Left Alt.
            PortalNetworkPlugin._setHomeKey.KeyEntry.Value = KeyCode.J;
            Frames.Step();
            Assert.Equal(new[] { "Left Alt", "J" }, HintKeys(setHome));
        }

        [Fact]
        public void Hover_text_of_a_locked_home_portal_shows_its_state_and_key_hints()
        {
            using var mod = ModHost.Load();
            Player host = GameHost.StartHost(new Vector3(0f, 0f, 10f));
            TeleportWorld portal = GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 1L);
            // Both flags are written directly on the ZDO, without going through any request.
            Zdo(portal).Set(PortalRegistry.HomeKey, true);
            Zdo(portal).Set(PortalRegistry.NameLockKey, true);
            host.SetHover(portal.gameObject);
            Frames.Step();

            string text = portal.GetHoverText();
            // The hover text shows visibility, home and lock state with the Alt + H hint to remove
            // the home. No unresolved $portalnetwork token remains.
            Assert.Contains("\nVisibility: Public", text);
            Assert.Contains(">Home portal</color>", text);
            Assert.Contains("\nName locked", text);
            Assert.Contains("[<color=yellow><b>Alt + H</b></color>] Remove home", text);
            Assert.DoesNotContain("Make public or private", text);
            Assert.DoesNotContain("$portalnetwork", text);
        }

        [Fact]
        public void The_server_judges_each_request_by_the_sender_it_resolves()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost(new Vector3(0f, 0f, 10f));
            // The first portal has builder 5L; the second has 0L, so it has no builder.
            ZDO owned = Zdo(GameHost.PlacePortal(new Vector3(20f, 0f, 0f), Quaternion.identity, "barn", 5L));
            ZDO unowned = Zdo(GameHost.PlacePortal(new Vector3(-20f, 0f, 0f), Quaternion.identity, "mine", 0L));
            // Players 6 and 7 neither built a portal. Only "boss" is made an admin.
            long stranger = GameHost.Server.AddRemotePeer(100L, "stranger", "Stranger", 6L, Vector3.zero).m_uid;
            long admin = GameHost.Server.AddRemotePeer(101L, "boss", "Boss", 7L, Vector3.zero).m_uid;
            GameHost.Server.AddAdmin("boss");
            // Visibility travels as an int in the request.
            int priv = (int)PortalVisibility.Private;

            // Neither a stranger nor a sender the server can't identify may change a portal, even one without a builder.
            Deliver(stranger, PortalOwnership.SetVisibilityRpc, owned.m_uid, priv);
            // 555 matches no connected peer, so the server can't resolve the sender.
            Deliver(555L, PortalOwnership.SetVisibilityRpc, unowned.m_uid, priv);
            Deliver(555L, PortalOwnership.SetNameLockRpc, unowned.m_uid, true);
            Assert.Equal(PortalVisibility.Public, PortalRegistry.ToInfo(owned).Visibility);
            Assert.Equal(PortalVisibility.Public, PortalRegistry.ToInfo(unowned).Visibility);
            Assert.False(PortalRegistry.ToInfo(unowned).NameLocked);

            // An unlocked name is anyone's to change; once an admin locks it, the stranger can't.
            Deliver(stranger, "RPC_PortalNetwork_Rename", owned.m_uid, "ours");
            // Before the lock, the stranger's rename goes through.
            Assert.Equal("ours", owned.GetString(ZDOVars.s_tag, ""));
            Deliver(admin, PortalOwnership.SetNameLockRpc, owned.m_uid, true);
            Deliver(stranger, "RPC_PortalNetwork_Rename", owned.m_uid, "mine now");
            Assert.Equal("ours", owned.GetString(ZDOVars.s_tag, ""));

            // An admin peer sets the home; a new home clears the old one.
            Deliver(admin, PortalOwnership.SetHomeRpc, owned.m_uid, true);
            Deliver(admin, PortalOwnership.SetHomeRpc, unowned.m_uid, true);
            // Setting the second home clears the flag on the first.
            Assert.False(owned.GetBool(PortalRegistry.HomeKey, false));
            Assert.True(unowned.GetBool(PortalRegistry.HomeKey, false));
        }
    }
}
