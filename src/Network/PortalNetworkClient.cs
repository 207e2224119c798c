/*
 * The local player's side of portal travel. CanUsePortals applies the game's rules, kept in
 * TeleportPatch.Refused, and shows the game's message when they refuse. The Request* methods ask
 * the server for the portals this player may see and act on the reply: open the picker, or travel
 * to the home portal or back to the portal of the last trip. TravelTo is the one place that puts
 * the player in front of a portal and records the trip.
 */
using PortalNetwork.Home;
using PortalNetwork.Map;
using PortalNetwork.Portals;
using UnityEngine;

namespace PortalNetwork.Network
{
    internal static class PortalNetworkClient
    {
        /// <summary>
        /// How far in front of the destination portal the player lands, in metres: clear of the
        /// portal's trigger, so arriving doesn't enter it again.
        /// </summary>
        private const float ExitDistance = 2f;

        internal static bool CanUsePortals(Player player, TeleportWorld portal)
        {
            if (player == null) return false;
            if (!TeleportPatch.Refused(portal, player)) return true;
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }

        // The reply also refreshes the known home, since the list marks it.
        internal static void RequestPortalList(ZDOID portal, Vector3 origin)
        {
            PortalNetworkRpc.SendListRequest(portals =>
            {
                HomePortal.OnListReceived(portals);
                PortalMapPicker.Open(portals, portal, origin);
            });
        }

        internal static void RequestHomeTeleport(ZDOID portal, Vector3 origin)
        {
            PortalNetworkRpc.SendListRequest(portals =>
            {
                HomePortal.OnListReceived(portals);
                foreach (PortalInfo target in portals)
                    if (target.IsHome && target.Id != portal) { TravelTo(target, origin); return; }
            });
        }

        // The portal is matched by its position key, as the go-back memory stores it.
        internal static void RequestGoBack(ZDOID portal, Vector3 origin)
        {
            if (!PortalFavourites.TryGetGoBackKey(origin, out string key)) return;
            PortalNetworkRpc.SendListRequest(portals =>
            {
                foreach (PortalInfo target in portals)
                    if (target.Id != portal && PortalFavourites.Key(target.Position) == key) { TravelTo(target, origin); return; }
            });
        }

        /// <summary>
        /// Lands the player facing out of the target portal, one metre up so they don't sink into
        /// the ground, and remembers the trip for going back.
        /// </summary>
        internal static void TravelTo(PortalInfo target, Vector3 origin)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 destination = target.Position + target.Rotation * Vector3.forward * ExitDistance + Vector3.up;
            if (!player.TeleportTo(destination, target.Rotation, true)) return;
            PortalFavourites.RecordTrip(origin, target.Position);
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
        }
    }
}
