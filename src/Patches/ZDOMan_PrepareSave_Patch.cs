/*
 * The prefix calls SetDirtyPortals before PrepareSave gathers data for the save. It skips the call
 * when the manager tracks no portal objects.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;

/// <summary>
/// Marks the portals dirty before a save is prepared.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
internal static class ZDOMan_PrepareSave_Patch
{
    private static void Prefix(ZDOMan __instance)
    {
        if (__instance.m_portalObjects.Count > 0)
        {
            __instance.SetDirtyPortals();
        }
    }
}
