/*
 * Replaces the game's teleport for placed portals. If the client allows the player to use portals,
 * it requests the portal list for this portal's id and position, so the destination is chosen in
 * the picker. The original never runs for a portal with a ZDO, even when use is refused.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Network;

[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class TeleportWorld_Teleport_Patch
{
    private static bool Prefix(TeleportWorld __instance, Player player)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
        {
            return true;
        }

        if (!PortalNetworkClient.CanUsePortals(player, __instance))
        {
            return false;
        }

        PortalNetworkClient.RequestPortalList(zdo.m_uid, zdo.GetPosition());
        return false;
    }
}
