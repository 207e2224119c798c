/*
 * Keeps mod hotkeys from firing while the player types, and lets a handled key press be hidden
 * from the game. IsTyping checks the game's own chat, console, map and text prompts first, then
 * any focused uGUI or TextMeshPro field. CancelButtonsPressedThisFrame works on its own through a
 * cached accessor; neither method depends on the other or on call order.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PortalNetwork.Core
{
    internal static class KeyInput
    {
        // True while any text entry in the game has focus, so key presses aren't taken as commands.
        internal static bool IsTyping()
        {
            if (Minimap.InTextInput()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible()
                || TextInput.IsVisible())
            {
                return true;
            }

            // A focused uGUI or TextMeshPro input field counts too.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // Without a current EventSystem nothing counts as selected. A selected object that
            // isn't a focused text field, such as a button, is not typing.
            return selected != null
                   && ((selected.TryGetComponent(out InputField legacy) && legacy.isFocused)
                       || (selected.TryGetComponent(out TMP_InputField tmp) && tmp.isFocused));
        }

        /// <summary>
        /// Built once when the class is first used, then reused, so each call reads ZInput's
        /// private m_buttons dictionary without a new reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZInput, System.Collections.Generic.Dictionary<string, ZInput.ButtonDef>> Buttons =
            AccessTools.FieldRefAccess<ZInput, System.Collections.Generic.Dictionary<string, ZInput.ButtonDef>>("m_buttons");

        internal static void CancelButtonsPressedThisFrame()
        {
            ZInput input = ZInput.instance;
            if (input == null)
            {
                return;
            }

            // ResetState is called only on buttons that report Pressed. The dictionary itself is
            // never changed, so enumerating it while resetting buttons is fine.
            foreach (ZInput.ButtonDef button in Buttons(input).Values)
            {
                if (button.Pressed)
                {
                    button.ResetState();
                }
            }
        }
    }
}
