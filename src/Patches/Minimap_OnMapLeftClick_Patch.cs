/*
 * The prefix skips the game's left-click handling entirely while the map picker is active, handing
 * the click to PortalMapPicker. Otherwise the original runs unchanged.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Map;

/// <summary>
/// Routes the click to the picker before a pin is added or removed.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
internal static class Minimap_OnMapLeftClick_Patch
{
    private static bool Prefix()
    {
        if (!PortalMapPicker.IsActive)
        {
            return true;
        }

        PortalMapPicker.HandleClick();
        // Returning false skips the original, so no pin is placed or removed by this click.
        return false;
    }
}
