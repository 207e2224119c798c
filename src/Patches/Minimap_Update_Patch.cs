/*
 * The postfix runs after the game's own map update each frame. It calls each module's Tick in a
 * fixed order: picker, overlay, key hint, ping, then home portal.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Home;
using PortalNetwork.Map;
using PortalNetwork.UI;

/// <summary>
/// Runs the per-frame work of the map picker, overlay, key hint, location ping and home portal.
/// </summary>
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class Minimap_Update_Patch
{
    private static void Postfix()
    {
        PortalMapPicker.Tick();
        PortalMapOverlay.Tick();
        PortalKeyHint.Tick();
        LocationPing.Tick();
        HomePortal.Tick();
    }
}
