/*
 * While the map picker is active, the prefix always skips the game's pin-name dialog. It confirms
 * the pick only when the mouse is inactive; with mouse input, it just blocks the dialog.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Map;

/// <summary>
/// Keeps the pin name dialog from opening while picking; without a mouse the press confirms
/// the pick instead.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.ShowPinNameInput))]
internal static class Minimap_ShowPinNameInput_Patch
{
    private static bool Prefix()
    {
        if (!PortalMapPicker.IsActive)
        {
            return true;
        }

        if (!ZInput.IsMouseActive())
        {
            PortalMapPicker.HandleGamepadConfirm();
        }
        return false;
    }
}
