/*
 * Client side of the network: entering a network's central portal sends its id to the server, and
 * the reply either opens a wooden panel with one button per exit or, when it lists no exits, lets
 * the ordinary teleport run. RequestList, OnListReply and Update share _pending and _pendingSince,
 * so only one request is awaited and a silent server is reported after the timeout. While the
 * window is open, Update and the hit hook close it, and the patches at the end block player and
 * menu input.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using PortalNetwork.Core;
using UnityEngine;
using UnityEngine.UI;

namespace PortalNetwork
{
    internal static class ChoiceWindow
    {
        // Список выходов знает сервер: клиент запрашивает его по RPC и ждёт
        // ответа не дольше ReplyTimeoutSeconds.
        private const float ReplyTimeoutSeconds = 3f;

        private const float RowHeight = 46f;
        private const float Width = 420f;
        private static ZRpc _server;
        /// <summary>
        /// Id of the portal whose list is awaited; ZDOID.None means nothing is pending, and a reply
        /// with any other id is dropped.
        /// </summary>
        private static ZDOID _pending = ZDOID.None;
        private static TeleportWorld _portal;
        private static float _pendingSince;
        private static GameObject _panel;
        private static bool _open;
        /// <summary>
        /// Frame in which Close last ran; -1 before the first close, so BlocksGame stays false
        /// until then.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Tracks whether GUIManager.BlockInput(true) is in force, so Open and Close only call it
        /// in pairs.
        /// </summary>
        private static bool _blocked;
        private static float _health;

        /// <summary>
        /// True while open and for the whole frame in which it closed, so the Escape press that
        /// closed it is not handled again that frame by player input or Menu.Update.
        /// </summary>
        internal static bool BlocksGame => _open || Time.frameCount == _closedFrame;
        /// <summary>
        /// Set only around the vanilla Teleport call in OnListReply, so TeleportPatch lets that one
        /// call through.
        /// </summary>
        internal static bool Bypass;
        /// <summary>
        /// Only a non-server client whose current server peer still uses the stored rpc counts as
        /// connected, so an rpc kept from an earlier connection is not used.
        /// </summary>
        internal static bool Connected =>
            _server != null && ZNet.instance != null && !ZNet.instance.IsServer()
            && ZNet.instance.GetServerPeer()?.m_rpc == _server;

        internal static void RegisterServer(ZRpc rpc)
        {
            _server = rpc;
            // A request left pending from before is dropped, so RequestList can send again at
            // once.
            _pending = ZDOID.None;
            rpc.Register<ZPackage>("PortalNetwork_ListReply", OnListReply);
        }

        internal static void RequestList(TeleportWorld portal, ZDOID id)
        {
            // Skips while the window is open, or when the same portal was asked less than 3 s ago;
            // a different portal id replaces the pending one, so only its reply is used.
            if (_open || (_pending == id && Time.time - _pendingSince < ReplyTimeoutSeconds)) return;
            _portal = portal; _pending = id; _pendingSince = Time.time;
            var request = new ZPackage();
            request.Write(id);
            // _server is used without a null check, so callers check Connected first.
            _server.Invoke("PortalNetwork_ListRequest", request);
        }

        private static void OnListReply(ZRpc rpc, ZPackage reply)
        {
            // Reads the whole package before checking the id; the order (id, network name, count,
            // then label, id, position and rotation per exit) must match what
            // ServerLinks.OnListRequest writes.
            var id = reply.ReadZDOID();
            var network = reply.ReadString();
            var count = reply.ReadInt();
            var exits = new List<Exit>(count);
            for (var i = 0; i < count; i++)
            {
                var exit = new Exit { Label = reply.ReadString() };
                // The exit's portal id is read only to move past it.
                reply.ReadZDOID();
                exit.Position = reply.ReadVector3();
                exit.Rotation = reply.ReadQuaternion();
                exits.Add(exit);
            }
            // A reply for a portal that was replaced or has timed out is dropped here.
            if (id != _pending) return;
            _pending = ZDOID.None;

            var player = Player.m_localPlayer;
            // The player may have died or walked away while waiting.
            if (player == null || _portal == null || !InReach(player)) return;
            // The server sends zero exits when the network is disabled or the portal is not a
            // working central portal, so the ordinary teleport runs; finally resets Bypass even if
            // Teleport throws.
            if (exits.Count == 0)
            {
                Bypass = true;
                try { _portal.Teleport(player); }
                finally { Bypass = false; }
                return;
            }
            Open(player, network, exits);
        }

        /// <summary>
        /// Allows 1 m beyond the activation range; e.g. with a range of 5 the window stays open up
        /// to 6 m.
        /// </summary>
        private static bool InReach(Player player) =>
            Vector3.Distance(player.transform.position, _portal.transform.position) <= _portal.m_activationRange + 1f;

        // === Окно ===

        internal static void Update()
        {
            // A reply arriving after this is dropped, because _pending no longer matches it.
            if (_pending != ZDOID.None && Time.time - _pendingSince >= ReplyTimeoutSeconds)
            {
                _pending = ZDOID.None;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Сеть порталов не отвечает.");
            }

            if (!_open) return;
            var why = WhyClose(Player.m_localPlayer);
            if (why != null) { Close(why); return; }
            LogHealthDrop(Player.m_localPlayer);
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                Close("Esc");
        }

        /// <summary>
        /// Only logs; a drop in health never closes the window here, hits are handled by
        /// OnLocalPlayerHit.
        /// </summary>
        private static void LogHealthDrop(Player player)
        {
            var health = player.GetHealth();
            // The 0.01 margin ignores tiny float changes; the stored value follows health both
            // down and up.
            if (health < _health - 0.01f)
                Plugin.Log.LogInfo($"Окно портала: здоровье упало {_health:0.###} → {health:0.###}, максимум {player.GetMaxHealth():0.###}; окно остаётся.");
            _health = health;
        }

        private static string WhyClose(Player player)
        {
            // Checks run in this order, and the first match is the reason logged.
            if (player == null || ZNet.instance == null || _panel == null || _portal == null)
                return "игрок, панель или портал исчезли";
            if (GameUiOpen()) return "открылось окно игры";
            if (player.IsDead()) return "игрок погиб";
            if (!InReach(player)) return "игрок отошёл от портала";
            return null;
        }

        /// <summary>
        /// Called by LocalPlayerHitPatch; a hit of more than 0.1 total damage closes the window
        /// unless its type is one of the damage-over-time kinds below.
        /// </summary>
        internal static void OnLocalPlayerHit(HitData hit)
        {
            // Урон со временем (яд, огонь, холод, дым) окно не закрывает.
            if (_open && hit.GetTotalDamage() > 0.1f && !IsOverTime(hit.m_hitType))
                Close($"удар: {hit.m_hitType}");
        }

        private static bool IsOverTime(HitData.HitType type) =>
            type == HitData.HitType.Poisoned || type == HitData.HitType.Burning
            || type == HitData.HitType.Freezing || type == HitData.HitType.Smoke;

        private static bool GameUiOpen() =>
            Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
            || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();

        private static void Open(Player player, string network, List<Exit> exits)
        {
            // If a game UI is open or the GUI root is missing, nothing is shown; _pending is
            // already cleared, so the player has to enter the portal again.
            if (GameUiOpen() || GUIManager.CustomGUIFront == null) return;
            // Close only hides the panel, so the old one is destroyed here before a new one is
            // built.
            if (_panel != null) Object.Destroy(_panel);
            Build(network, exits);
            _health = player.GetHealth();
            Plugin.Log.LogInfo($"Окно портала открыто: выходов {exits.Count}, здоровье {_health:0.###}/{player.GetMaxHealth():0.###}.");
            _open = true;
            if (!_blocked) { GUIManager.BlockInput(true); _blocked = true; }
        }

        private static void Build(string network, List<Exit> exits)
        {
            var gui = GUIManager.Instance;
            var center = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0.5f, 1f);
            var bottom = new Vector2(0.5f, 0f);
            // Room for the title and close button plus 46 per exit; e.g. 3 exits give 170 + 138 =
            // 308.
            var height = 170f + exits.Count * RowHeight;
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center,
                Vector2.zero, Width, height, true);
            _panel.name = "ElralixPortalNetworkWindow";

            var title = gui.CreateText($"Портал «{network}»", _panel.transform, top, top,
                new Vector2(0, -40), gui.AveriaSerifBold, 30, gui.ValheimOrange, true, Color.black, 380, 50, false)
                .GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 16;
            title.resizeTextMaxSize = 30;

            for (var i = 0; i < exits.Count; i++)
            {
                var exit = exits[i];
                // Rows go down from the top edge: exits 0, 1 and 2 sit at -95, -141 and -187.
                var y = -95f - i * RowHeight;
                var button = gui.CreateButton(exit.Label, _panel.transform, top, top,
                    new Vector2(0, y), 340, 40).GetComponent<Button>();
                // exit is declared inside the loop, so each listener keeps its own exit rather
                // than the last one.
                button.onClick.AddListener(() => Go(exit));
            }

            var close = gui.CreateButton("Закрыть (Esc)", _panel.transform, bottom, bottom,
                new Vector2(0, 40), 220, 40).GetComponent<Button>();
            close.onClick.AddListener(() => Close("кнопка «Закрыть»"));
        }

        private static void Go(Exit exit)
        {
            var player = Player.m_localPlayer;
            if (player == null || _portal == null) { Close("игрок или портал исчезли"); return; }
            // The inventory is checked again because it may have changed since the portal was
            // entered.
            if (!player.IsTeleportable(_portal.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                Close("запрещённые предметы");
                return;
            }
            // Lands m_exitDistance in front of the exit along its facing and 1 m up; e.g. distance
            // 1, identity rotation and an exit at (0,0,0) give (0,1,1).
            var destination = exit.Position + exit.Rotation * Vector3.forward * _portal.m_exitDistance
                              + Vector3.up;
            // On false the window stays open, so the button can be pressed again.
            if (!player.TeleportTo(destination, exit.Rotation, true))
            {
                player.Message(MessageHud.MessageType.Center, "Портал ещё не готов, подождите секунду.");
                return;
            }
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
            Close("выбран выход");
        }

        /// <summary>
        /// Hides rather than destroys the panel; the next Open destroys it.
        /// </summary>
        private static void Close(string reason)
        {
            Plugin.Log.LogInfo($"Окно портала закрыто: {reason}");
            _open = false;
            _closedFrame = Time.frameCount;
            if (_panel != null) _panel.SetActive(false);
            if (_blocked) { GUIManager.BlockInput(false); _blocked = false; }
        }

        private sealed class Exit
        {
            public string Label;
            public Vector3 Position;
            public Quaternion Rotation;
        }
    }

    // === Подключение и выбор ===

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class LocalPlayerHitPatch
    {
        /// <summary>
        /// Runs after every Character.ApplyDamage and forwards only hits on the local player.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == Player.m_localPlayer && Player.m_localPlayer != null)
                ChoiceWindow.OnLocalPlayerHit(hit);
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ControllerInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // A false result keeps the character from acting on input while BlocksGame holds.
            if (ChoiceWindow.BlocksGame) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ChoiceWindow.BlocksGame) __result = false;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuPatch
    {
        /// <summary>
        /// Returning false skips Menu.Update, so Escape does not also open the game menu.
        /// </summary>
        private static bool Prefix() => !ChoiceWindow.BlocksGame;
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class NewConnectionPatch
    {
        /// <summary>
        /// The server registers the list request handler on every new peer; a client keeps the
        /// peer's rpc as its link to the server.
        /// </summary>
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (peer?.m_rpc == null) return;
                if (__instance.IsServer())
                    peer.m_rpc.Register<ZPackage>("PortalNetwork_ListRequest", ServerLinks.OnListRequest);
                else
                    ChoiceWindow.RegisterServer(peer.m_rpc);
            }
            catch (System.Exception exception) { Plugin.Log.LogError($"Сеть порталов: OnNewConnection: {exception}"); }
        }
    }
}
