/*
 * For portals with a ZDO, the prefix returns true and skips the original, so the game never
 * searches for a linked target. Portals without a ZDO still run the game's own method.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;

/// <summary>
/// Similar to TeleportWorld_HaveTarget_Patch, but makes sure a placed portal always
/// thinks its target has been found.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.TargetFound))]
[Feature(PortalVisualPatches.Feature)]
internal static class TeleportWorld_TargetFound_Patch
{
    private static bool Prefix(TeleportWorld __instance, ref bool __result)
    {
        if (!PortalVisualPatches.IsPlacedPortal(__instance))
        {
            return true;
        }

        __result = true;
        return false;
    }
}
