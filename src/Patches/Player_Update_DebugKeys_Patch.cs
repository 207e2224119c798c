/*
 * The prefix turns debug mode off only when it is on, the player is the local one and a combo is
 * held. It records in __state that it did so. The finalizer then restores the flag, and because it
 * is a finalizer, this happens even if Player.Update throws.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;

/// <summary>
/// Hides debug mode from Player.Update for a frame in which a key combo is held, so the combo
/// doesn't also fire the debug keys; the gate is restored afterwards.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
[Feature(Feature)]
internal static class Player_Update_DebugKeys_Patch
{
    public const string Feature = "Combos skip debug keys";

    private static void Prefix(Player __instance, out bool __state)
    {
        __state = Player.m_debugMode
            && __instance == Player.m_localPlayer
            && KeyBinding.AnyComboDown();
        if (__state)
        {
            Player.m_debugMode = false;
        }
    }

    /// <summary>
    /// Restores only what the prefix changed; __state is false in every other case.
    /// </summary>
    private static void Finalizer(bool __state)
    {
        if (__state)
        {
            Player.m_debugMode = true;
        }
    }
}
