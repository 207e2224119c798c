/*
 * For portals with a ZDO, the prefix returns true and skips the game's own target check. Other
 * portals keep the game's check. This works together with the other patches sharing the same
 * Feature name.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;

/// <summary>
/// Makes a placed portal always report a target; where it leads is chosen in the picker
/// when teleporting.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.HaveTarget))]
[Feature(PortalVisualPatches.Feature)]
internal static class TeleportWorld_HaveTarget_Patch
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
