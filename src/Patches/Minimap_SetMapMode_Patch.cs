/*
 * The postfix runs after every mode change. It closes the picker whenever the resulting mode is
 * anything other than Large.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Map;

/// <summary>
/// Ends the pick when the map leaves the large view for any reason, however the close was
/// triggered, since the picker's buttons only exist in it.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
internal static class Minimap_SetMapMode_Patch
{
    private static void Postfix(Minimap.MapMode mode)
    {
        if (mode != Minimap.MapMode.Large)
        {
            PortalMapPicker.Close();
        }
    }
}
