/*
 * Keeps a local copy of which portal is the shared home, as a ZDO id, and turns key presses over a
 * hovered portal into requests sent through PortalNetworkRpc and PortalNetworkClient. Tick is
 * meant to run every frame. It resets its state when the ZNet instance changes, asks for the home
 * while a portal is hovered, and sends at most one set-home, travel-home or go-back request per
 * frame. The home arrives through OnHomeReceived or OnListReceived. PortalKeyUsedThisFrame repeats
 * Tick's key checks so other code can tell that a portal key was taken.
 */
using PortalNetwork.Core;
using PortalNetwork.Map;
using PortalNetwork.Network;
using PortalNetwork.Portals;
using UnityEngine;

namespace PortalNetwork.Home
{
    // Which portal is the home, kept as its ZDO id. Over a hovered portal the set-home key marks it home or not,
    // the travel-home key teleports home, and the go-back key returns to where you came from.
    internal static class HomePortal
    {
        /// <summary>
        /// ZDOID.None stands for no home, and every check goes through HasHome.
        /// </summary>
        private static ZDOID _home = ZDOID.None;

        internal static bool HasHome { get { return !_home.IsNone(); } }
        internal static bool IsHome(ZDOID portalId) { return HasHome && portalId == _home; }

        // Only a real change is passed on to the map picker.
        internal static void OnHomeReceived(ZDOID home)
        {
            if (home == _home) return;
            _home = home;
            // Unlike OnListReceived, this path also tells the map picker.
            PortalMapPicker.OnHomeChanged(home);
        }

        // Only admins may set the home.
        internal static bool LocalPlayerCanSetHome() { return PlayerIdentity.LocalIsAdmin(); }

        // The home is the portal the list marks as home; none marked clears it.
        internal static void OnListReceived(System.Collections.Generic.List<PortalInfo> portals)
        {
            _home = ZDOID.None;
            // If several entries are marked home, the last one wins; an empty list leaves no home.
            foreach (PortalInfo portal in portals) if (portal.IsHome) _home = portal.Id;
        }

        // While a portal is hovered, asks for the home every few seconds and handles the portal keys.
        // A new world forgets the home.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return;
            // A different ZNet instance means a new session, so the home is dropped and the
            // request time is pushed into the far past, which makes the next hovered frame ask at
            // once.
            if (_world != ZNet.instance) { _world = ZNet.instance; _home = ZDOID.None; _lastRequestTime = float.MinValue / 2f; }
            TeleportWorld hovered = HoveredPortal(player);
            ZNetView view = hovered != null ? hovered.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) return;
            // At most one home request every 5 seconds, and only while a portal with a ZDO is
            // hovered.
            if (Time.unscaledTime - _lastRequestTime > RefreshSeconds) { _lastRequestTime = Time.unscaledTime; PortalNetworkRpc.SendHomeRequest(); }

            // The refresh above still runs when the player isn't taking input; only the keys are
            // skipped.
            if (!player.TakeInput()) return;
            ZDOID portalId = zdo.m_uid;

            if (LocalPlayerCanSetHome() && PortalNetworkPlugin._setHomeKey.IsDown())
            {
                // This toggles: pressing on the current home sends false, which clears it. The
                // return keeps it to one action per frame.
                PortalNetworkRpc.SendSetHomeRequest(portalId, !IsHome(portalId));
                return;
            }

            // Travel-home is skipped when the hovered portal is already home, and it also needs
            // CanUsePortals to agree.
            if (PortalNetworkPlugin._travelHomeKey.IsDown() && !IsHome(portalId) && PortalNetworkClient.CanUsePortals(player, hovered))
            {
                PortalNetworkClient.RequestHomeTeleport(portalId, zdo.GetPosition());
                return;
            }

            // Go-back only fires when PortalFavourites has a go-back entry for this portal's
            // position.
            if (PortalNetworkPlugin._goBackKey.IsDown() && PortalFavourites.TryGetGoBackKey(zdo.GetPosition(), out string _) && PortalNetworkClient.CanUsePortals(player, hovered))
                PortalNetworkClient.RequestGoBack(portalId, zdo.GetPosition());
        }

        // True on a frame one of the portal keys is pressed where it would act, on the map picker or over a portal,
        // whether or not anything handled it yet.
        internal static bool PortalKeyUsedThisFrame()
        {
            Player player = Player.m_localPlayer;
            if (player == null || KeyInput.IsTyping()) return false;
            // On the map picker, the picker's own Can flags decide and the hovered object is not
            // looked at.
            if (PortalMapPicker.IsActive)
                return (PortalMapPicker.CanSetHome && PortalNetworkPlugin._setHomeKey.IsDown()) ||
                       (PortalMapPicker.CanTravelHome && PortalNetworkPlugin._travelHomeKey.IsDown()) ||
                       (PortalMapPicker.CanGoBack && PortalNetworkPlugin._goBackKey.IsDown());

            TeleportWorld hovered = HoveredPortal(player);
            ZNetView view = hovered != null ? hovered.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || !player.TakeInput()) return false;

            if (LocalPlayerCanSetHome() && PortalNetworkPlugin._setHomeKey.IsDown()) return true;
            // Here travel-home also needs HasHome but not CanUsePortals, so a press can count even
            // on a frame when Tick sends nothing.
            if (HasHome && !IsHome(zdo.m_uid) && PortalNetworkPlugin._travelHomeKey.IsDown()) return true;
            return PortalFavourites.TryGetGoBackKey(zdo.GetPosition(), out string _) && PortalNetworkPlugin._goBackKey.IsDown();
        }

        private static TeleportWorld HoveredPortal(Player player)
        {
            GameObject hover = player.GetHoverObject();
            // Searching parents lets any child part of the portal count as hovering it.
            return hover != null ? hover.GetComponentInParent<TeleportWorld>() : null;
        }

        // The world the remembered home belongs to.
        private static ZNet _world;
        private const float RefreshSeconds = 5f;
        private static float _lastRequestTime = float.MinValue / 2f;
    }
}
