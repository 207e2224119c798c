/*
 * Hold interactions, portals without a ZDO and non-player users all fall through to the game. A
 * plain interact reaches the rename dialog only if the registry allows renaming; otherwise it
 * shows a centre message and reports no interaction. Alt-interact never runs the original: it
 * sends the opposite of the locally known visibility.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Network;
using PortalNetwork.Portals;

/// <summary>
/// A plain interact goes on to the rename dialog only when the player may rename the portal;
/// otherwise it shows that the name is locked.
/// </summary>
/// <remarks>
/// Alt-interact asks the server to toggle the portal between public and private.
/// </remarks>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
internal static class TeleportWorld_Interact_Patch
{
    private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
    {
        if (hold)
        {
            return true;
        }

        ZNetView view = __instance.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null || human is not Player player)
        {
            return true;
        }

        if (!alt)
        {
            Requester who = new(player.GetPlayerID(), PlayerIdentity.LocalIsAdmin());
            if (PortalRegistry.CanRename(PortalRegistry.ToInfo(zdo), who))
            {
                return true;
            }
            player.Message(MessageHud.MessageType.Center, "$portalnetwork_name_locked");
            __result = false;
            return false;
        }

        // Reports the interaction as handled at once; the actual change depends on the server's
        // reply.
        __result = true;
        // Anything not Public is asked to become Public, and Public is asked to become Private.
        PortalVisibility visibility = PortalRegistry.ToInfo(zdo).Visibility == PortalVisibility.Public
            ? PortalVisibility.Private
            : PortalVisibility.Public;
        PortalNetworkRpc.SendVisibilityRequest(zdo.m_uid, visibility);
        return false;
    }
}
