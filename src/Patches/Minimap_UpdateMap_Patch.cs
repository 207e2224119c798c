/*
 * The prefix only ever clears takeInput, never sets it. Input the game meant for the map is
 * withheld for a frame while the pointer is over the picker panel.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.UI;

/// <summary>
/// Keeps the map from taking input while the pointer is over the picker panel.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
internal static class Minimap_UpdateMap_Patch
{
    private static void Prefix(ref bool takeInput)
    {
        if (takeInput && PortalPickerPanel.IsPointerOver())
        {
            takeInput = false;
        }
    }
}
