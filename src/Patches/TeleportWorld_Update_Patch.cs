/*
 * After the game's Update, the postfix overwrites the model's emission colour with
 * m_colorTargetfound every frame. Whatever colour the game chose this frame is therefore replaced.
 * A portal without a model is skipped.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;

/// <summary>
/// Keeps placed portals glowing in the connected colour.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "Update")]
[Feature(PortalVisualPatches.Feature)]
internal static class TeleportWorld_Update_Patch
{
    private static void Postfix(TeleportWorld __instance)
    {
        if (__instance.m_model == null || !PortalVisualPatches.IsPlacedPortal(__instance))
        {
            return;
        }

        __instance.m_model.material.SetColor("_EmissionColor", __instance.m_colorTargetfound);
    }
}
