/*
 * The postfix runs after ZInput.Update, so this frame's presses are already registered. When
 * HomePortal reports that a portal key was used this frame, it cancels those presses through
 * KeyInput.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Home;

/// <summary>
/// Cancels the buttons pressed this frame when a portal key was used, so its keys don't
/// also trigger their own bindings.
/// </summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.Update))]
[Feature(Feature)]
internal static class ZInput_Update_Patch
{
    public const string Feature = "Portal keys don't trigger other bindings";

    private static void Postfix()
    {
        if (HomePortal.PortalKeyUsedThisFrame())
        {
            KeyInput.CancelButtonsPressedThisFrame();
        }
    }
}
