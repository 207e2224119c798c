// The older version's tag networks, choice window, name limit, self test and switch,
// then the rules they rest on (NetworkPlan, PortalTag).
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using PortalNetwork.Core;
using PortalNetwork.Map;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PortalNetwork.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Name of the choice window's object under Jotunn's CustomGUIFront; OpenWindow finds the
        /// window by this name.
        /// </summary>
        private const string Window = "ElralixPortalNetworkWindow";

        /// <summary>
        /// The yaw turns the portal about the vertical axis. The ZDO is returned because the tag
        /// and the portal connection are read from it.
        /// </summary>
        private static ZDO Place(Vector3 at, string tag, float yaw = 0f) =>
            GameHost.PlacePortal(at, Quaternion.Euler(0f, yaw, 0f), tag).GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Reads the portal connection stored on the ZDO. IsNone on the result means the mod left
        /// that portal unlinked.
        /// </summary>
        private static ZDOID Link(ZDO zdo) => zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        // Walks away from the portal and steps into it again.
        private static void Enter(Player player, Vector3 portal)
        {
            // Each move is followed by a frame step, so the game sees the player 10 m out first
            // and then 1 m from the portal, in that order.
            player.transform.position = portal + new Vector3(0f, 0f, 10f);
            Frames.Step();
            player.transform.position = portal + new Vector3(0f, 0f, 1f);
            Frames.Step();
        }

        private static Transform OpenWindow()
        {
            // Returns null both when the window was never built and when it is hidden, so
            // Assert.Null covers a window closed either way.
            Transform window = GUIManager.CustomGUIFront.transform.Find(Window);
            return window != null && window.gameObject.activeSelf ? window : null;
        }

        [Fact]
        public void Dedicated_server_links_a_network_leaves_overflow_and_ambiguous_names_alone_and_logs_the_summary()
        {
            // MaxChildren = 2 keeps two exits per network. Of the exits a, b and c, the third by
            // label (c) becomes the overflow.
            using var mod = ModHost.Load("[General]\nMaxChildren = 2\n");
            Application.isBatchMode = true;
            GameHost.StartDedicated();
            // The exits are placed as c, b, a, so the links and the summary show that exits are
            // ordered by label, not by placement. Two "(dup)" centres make that network ambiguous.
            ZDO hub = Place(Vector3.zero, "(hub)");
            ZDO c = Place(new Vector3(10f, 0f, 0f), "(hub)c");
            ZDO b = Place(new Vector3(20f, 0f, 0f), "(hub)b");
            ZDO a = Place(new Vector3(30f, 0f, 0f), "(hub)a");
            Place(new Vector3(40f, 0f, 0f), "(dup)");
            Place(new Vector3(50f, 0f, 0f), "(dup)");
            ZDO dupExit = Place(new Vector3(60f, 0f, 0f), "(dup)x");

            // ConnectPortals runs twice. The links must hold after the second pass, and
            // Assert.Single below checks the summary is logged once.
            Game.instance.ConnectPortals();
            Game.instance.ConnectPortals();

            // The centre links to the first exit (a), and both a and b link back to it. Exit c is
            // over the limit and dupExit belongs to an ambiguous network, so both stay unlinked.
            Assert.Equal(a.m_uid, Link(hub));
            Assert.Equal(hub.m_uid, Link(a));
            Assert.Equal(hub.m_uid, Link(b));
            Assert.True(Link(c).IsNone());
            Assert.True(Link(dupExit).IsNone());
            Assert.Single(LogSink.Lines, line => line.Contains("Сети порталов: (hub): a, b и ещё 1 сверх лимита; "
                + "(dup): несколько центральных порталов, сеть не работает"));
        }

        [Fact]
        public void Client_of_a_dedicated_server_picks_an_exit_in_the_choice_window()
        {
            using var mod = ModHost.Load();
            GameHost.StartDedicated();
            // Exit b is placed before a and turned 90°, but the window lists a before b, sorted by
            // label, with the close button last.
            Place(Vector3.zero, "(net)");
            Place(new Vector3(100f, 0f, 0f), "(net)b", 90f);
            Place(new Vector3(0f, 0f, 200f), "(net)a");
            Game.instance.ConnectPortals();
            Player player = GameHost.JoinClient(new Vector3(0f, 0f, 10f));

            Enter(player, Vector3.zero);
            Transform window = OpenWindow();
            Assert.NotNull(window);
            Assert.Equal(new[] { "a", "b", "Закрыть (Esc)" },
                window.GetComponentsInChildren<Button>().Select(button => button.GetComponentInChildren<Text>().text));
            // A network centre opens this window rather than the map picker, and the player takes
            // no input while it is open.
            Assert.False(PortalMapPicker.IsActive);
            Assert.False(player.TakeInput());

            // Poison damage leaves the window open. The enemy hit two steps later closes it and
            // gives input back.
            player.Damage(new HitData { m_hitType = HitData.HitType.Poisoned, m_damage = { m_poison = 5f } });
            Frames.Step();
            Assert.NotNull(OpenWindow());
            player.Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = { m_slash = 5f } });
            Frames.Step();
            Assert.Null(OpenWindow());
            Assert.True(player.TakeInput());

            Enter(player, Vector3.zero);
            // Exit b stands at (100, 0, 0) turned 90°, so its front faces +x. The arrival is 2 m
            // out and 1 m up: (102, 1, 0).
            OpenWindow().GetComponentsInChildren<Button>().Single(button => button.GetComponentInChildren<Text>().text == "b").onClick.Invoke();
            Assert.True(Vector3.Distance(new Vector3(102f, 1f, 0f), player.transform.position) < 0.01f);
            Assert.Null(OpenWindow());

            // A server that never answers: the message comes after 3 s.
            GameHost.Server.GetPeer(GameHost.Client.SessionID).m_rpc.Register<ZPackage>("PortalNetwork_ListRequest", (rpc, request) => { });
            Enter(player, Vector3.zero);
            // Five frames of 0.5 s make 2.5 s, still short of 3 s, so no message yet. Two more
            // frames bring the total to 3.5 s.
            Frames.Run(5, 0.5f);
            Assert.NotEqual("Сеть порталов не отвечает.", player.LastMessage);
            Frames.Run(2, 0.5f);
            Assert.Equal("Сеть порталов не отвечает.", player.LastMessage);
            // After the timeout neither the window nor the map picker is left open.
            Assert.Null(OpenWindow());
            Assert.False(PortalMapPicker.IsActive);
        }

        [Fact]
        public void Rename_box_opened_by_using_a_portal_takes_MaxNameLength_characters()
        {
            using var mod = ModHost.Load("[General]\nMaxNameLength = 25\n");
            Player player = GameHost.StartHost(new Vector3(0f, 0f, 3f));
            TeleportWorld portal = GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 1L);
            player.SetHover(portal.gameObject);

            // E on the hovered portal opens the rename box. The 30 characters submitted are cut to
            // MaxNameLength, so 25 are kept.
            ModHost.Press(KeyCode.E);
            TextInput.instance.Submit(new string('x', 30));

            Assert.Equal(new string('x', 25), portal.GetText());
        }

        [Fact]
        public void SelfTest_Run_on_a_dedicated_server_passes_after_its_cycles()
        {
            using var mod = ModHost.Load("[Debug]\nSelfTest = Run\n");
            Application.isBatchMode = true;
            GameHost.StartDedicated();
            Place(Vector3.zero, "camp");

            // Sixty frames of 1 s each give the self test time to run its ConnectPortals cycles.
            Frames.Run(60, 1f);

            // Only portals whose tag starts with "(st)" are counted, so the test's own "camp"
            // portal is left out.
            Assert.Equal(3, ZDOMan.instance.GetPortalList().Count(z => z.GetString(ZDOVars.s_tag).StartsWith("(st)")));
            Assert.True(ModHost.Logged("Самопроверка сети порталов: ПРОЙДЕНА — связи пережили циклы ConnectPortals."));
        }

        [Fact]
        public void Enabled_false_leaves_networks_unlinked_and_a_centre_to_the_picker()
        {
            using var mod = ModHost.Load("[General]\nEnabled = false\n");
            GameHost.StartDedicated();
            ZDO hub = Place(Vector3.zero, "(net)");
            Place(new Vector3(0f, 0f, 200f), "(net)a");
            Game.instance.ConnectPortals();
            Player player = GameHost.JoinClient(new Vector3(0f, 0f, 10f));

            Enter(player, Vector3.zero);

            // With the mod disabled the centre stays unlinked and the choice window never opens.
            // Entering the centre goes to the map picker instead.
            Assert.True(Link(hub).IsNone());
            Assert.Null(OpenWindow());
            Assert.True(PortalMapPicker.IsActive);
        }

        [Fact]
        public void NetworkPlan_orders_exits_cuts_overflow_and_skips_lone_and_ambiguous_centres()
        {
            // Each tag's index is its key: 0 "(a)", 1 "(a)c", 2 "(a)a", 3 "(a)b", 4 "(lone)", 5
            // and 6 "(two)", 7 "(two)x", 8 "plain".
            var tags = new[] { "(a)", "(a)c", "(a)a", "(a)b", "(lone)", "(two)", "(two)", "(two)x", "plain" }
                .Select((tag, i) => new KeyValuePair<int, string>(i, tag));

            // Two is the exit limit, as MaxChildren.
            NetworkPlan<int> plan = NetworkPlan<int>.Build(tags, 2);

            // Only (a) yields a network. (lone) has no exits, (two) has two centres, and "plain"
            // is no network tag.
            Network<int> network = Assert.Single(plan.Networks);
            Assert.Equal(new[] { "a", "b" }, network.Children.Select(child => child.Label));
            Assert.Equal(1, network.Overflow);
            Assert.Same(network, plan.FindByParent(0));
            // Centre 0 targets key 2, its first exit by label ("a"). Exit 3 ("b") targets the
            // centre.
            Assert.True(plan.TryGetTarget(0, out int target) && target == 2);
            Assert.True(plan.TryGetTarget(3, out target) && target == 0);
            // Key 1 ("c") is the overflow and key 4 is the lone centre, so neither is managed.
            Assert.False(plan.IsManaged(1));
            Assert.False(plan.IsManaged(4));
            Assert.Null(plan.FindByParent(4));
            // The ambiguous network is named without its parentheses.
            Assert.Equal(new[] { "two" }, plan.AmbiguousNetworks);
            Assert.False(plan.IsManaged(5) || plan.IsManaged(7));
        }

        [Theory]
        [InlineData("(net)", PortalTagKind.Parent, "net", "")]
        [InlineData("(net)far side", PortalTagKind.Child, "net", "far side")]
        [InlineData("()x", PortalTagKind.Ordinary, null, null)]
        [InlineData("barn (net)", PortalTagKind.Ordinary, null, null)]
        public void PortalTag_Parse_tells_centres_exits_and_ordinary_tags(string text, PortalTagKind kind, string network, string label)
        {
            PortalTag tag = PortalTag.Parse(text);
            Assert.Equal((kind, network, label), (tag.Kind, tag.Network, tag.Label));
        }
    }
}
