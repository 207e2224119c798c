/*
 * The loader's Harmony offers UnpatchSelf; the Harmony package this mod builds against has only
 * UnpatchAll(id). This gives the mod's instance the same call: it removes only the patches made
 * under its own id, never other mods' patches.
 */
using HarmonyLib;

namespace PortalNetwork.Core
{
    internal static class HarmonyExtensions
    {
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
