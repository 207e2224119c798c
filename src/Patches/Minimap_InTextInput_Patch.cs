/*
 * The postfix ORs the picker's search focus into the game's answer, so it can only turn text-input
 * mode on, never off.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.UI;

/// <summary>
/// Reports text input while the picker's search box has focus, so the map's keybinds leave
/// the typing alone.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
internal static class Minimap_InTextInput_Patch
{
    private static void Postfix(ref bool __result)
    {
        __result |= PortalPickerPanel.SearchFocused;
    }
}
