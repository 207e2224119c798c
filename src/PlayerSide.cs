/*
 * Client patches: one raises the text limit when a portal's name is edited, the other stops
 * Teleport on a linked central portal and asks ChoiceWindow for the exit list instead.
 */
using HarmonyLib;
using Jotunn.Managers;
using PortalNetwork.Core;
using UnityEngine;
using UnityEngine.UI;

namespace PortalNetwork
{
    [HarmonyPatch(typeof(TextInput), "RequestText")]
    internal static class PortalNameLimitPatch
    {
        private static void Prefix(TextReceiver sign, ref int charLimit)
        {
            // Uses the larger of the two, so the limit is never lowered; e.g. 10 with a setting of
            // 20 becomes 20.
            if (sign is TeleportWorld)
                charLimit = System.Math.Max(charLimit, Plugin.MaxNameLength.Value);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    [HarmonyPriority(Priority.First)]
    internal static class TeleportPatch
    {
        /// <summary>
        /// Returning true lets the vanilla Teleport run, false hands entry to ChoiceWindow;
        /// Priority.First runs this prefix before other prefixes.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player, ZNetView ___m_nview)
        {
            try
            {
                if (ChoiceWindow.Bypass || !Plugin.Enabled.Value || !ChoiceWindow.Connected || ___m_nview == null)
                    return true;
                var zdo = ___m_nview.GetZDO();
                // A central portal with no link yet, or a refused entry, still goes through the
                // vanilla method.
                if (zdo == null || PortalTag.Parse(zdo.GetString(ZDOVars.s_tag, "")).Kind != PortalTagKind.Parent
                    || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() || Refused(__instance, player))
                    return true;
                ChoiceWindow.RequestList(__instance, zdo.m_uid);
                return false;
            }
            catch (System.Exception exception)
            {
                // On any error the vanilla teleport runs.
                Plugin.Log.LogError($"Сеть порталов: вход в портал: {exception}");
                return true;
            }
        }

        /// <summary>
        /// True when a global key forbids portals, a boss fight blocks passage, or the inventory
        /// holds items this portal does not allow.
        /// </summary>
        internal static bool Refused(TeleportWorld portal, Player player)
        {
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
                return true;
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassabilityBoss))
            {
                var boss = RandEventSystem.instance.GetBossEvent() != null
                           || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.BossHuntPassability, out var hunt) && hunt > 0f);
                if (boss) return true;
            }
            // То же правило, что у ванильного портала: телепортироваться можно
            // только когда в инвентаре всё разрешённое.
            return !player.IsTeleportable(portal.m_allowAllItems);
        }
    }
}
