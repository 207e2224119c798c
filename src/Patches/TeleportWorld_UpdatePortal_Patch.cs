/*
 * After the game's UpdatePortal, the postfix decides whether the target-found effect is shown. It
 * finds the closest player within activation range of the proximity root. The effect is active
 * only if that player is teleportable under this portal's m_allowAllItems setting. It is hidden
 * when nobody is in range or the player's items block teleporting.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;

/// <summary>
/// Shows a placed portal's connected effect while the closest player in range may teleport.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
[Feature(PortalVisualPatches.Feature)]
internal static class TeleportWorld_UpdatePortal_Patch
{
    private static void Postfix(TeleportWorld __instance)
    {
        if (__instance.m_proximityRoot == null || __instance.m_target_found == null)
        {
            return;
        }

        if (!PortalVisualPatches.IsPlacedPortal(__instance))
        {
            return;
        }

        Player closestPlayer = Player.GetClosestPlayer(__instance.m_proximityRoot.position, __instance.m_activationRange);
        bool playerTeleportable = closestPlayer != null && closestPlayer.IsTeleportable(__instance.m_allowAllItems);
        __instance.m_target_found.SetActive(playerTeleportable);
    }
}
