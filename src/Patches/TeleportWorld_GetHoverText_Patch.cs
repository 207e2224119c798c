/*
 * The postfix appends extra lines to the portal's hover text, built from the registry's view of
 * the portal's ZDO. It adds visibility, a home marker in the home pin colour, and either the
 * locked-name status or the travel-home hint. It also adds a Go Back hint when a last trip
 * provides one. When a local player exists, it adds toggle and home hints gated by the registry's
 * permission checks. All text is kept as $ tokens and localised once at the end.
 */
namespace PortalNetwork.Patches;

using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Home;
using PortalNetwork.Map;
using PortalNetwork.Portals;
using UnityEngine;

[HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
internal static class TeleportWorld_GetHoverText_Patch
{
    private static void Postfix(TeleportWorld __instance, ref string __result)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        // Without a ZDO there is nothing to look up, so the game's text stays as it is.
        if (zdo == null)
        {
            return;
        }

        PortalInfo portal = PortalRegistry.ToInfo(zdo);
        string visibilityKey = portal.Visibility == PortalVisibility.Public
            ? "$portalnetwork_visibility_public"
            : "$portalnetwork_visibility_private";

        // Appended to the composed result.
        string extra = "\n$portalnetwork_visibility: " + visibilityKey;

        bool isHome = HomePortal.IsHome(zdo.m_uid);
        if (isHome)
        {
            extra += "\n<color=" + HomeColorHex + ">$portalnetwork_home_portal</color>";
        }

        // The travel-home hint appears only when the name is unlocked and a home exists.
        if (portal.NameLocked)
        {
            extra += "\n$portalnetwork_name_locked_status";
        }
        else if (HomePortal.HasHome)
        {
            extra += Hint(PortalNetworkPlugin._travelHomeKey.ToString(), "$portalnetwork_travel_home_hint");
        }

        // Shown only when TryGetGoBackKey finds a destination other than this portal.
        if (PortalFavourites.TryGetGoBackKey(zdo.GetPosition(), out _))
        {
            extra += Hint(PortalNetworkPlugin._goBackKey.ToString(), "$portalnetwork_go_back_hint");
        }

        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Requester who = new(player.GetPlayerID(), PlayerIdentity.LocalIsAdmin());
            // The home portal never offers the visibility toggle hint.
            if (!isHome && PortalRegistry.CanChange(portal, who))
            {
                extra += Hint("Shift + $KEY_Use", "$portalnetwork_toggle_hint");
            }
            if (PortalRegistry.CanSetHome(who))
            {
                // The same key both sets and removes the home, so the label follows isHome.
                extra += Hint(PortalNetworkPlugin._setHomeKey.ToString(),
                    isHome ? "$portalnetwork_remove_home_hint" : "$portalnetwork_set_home_hint");
            }
        }

        // Localised in one call, so every token in extra is translated together.
        __result += PortalNetworkLocalization.Localize(extra);
    }

    /// <summary>
    /// RGB only, so the colour's alpha is dropped from the tag.
    /// </summary>
    private static string HomeColorHex => "#" + ColorUtility.ToHtmlStringRGB(PortalPinStyle.HomeColor);

    private static string Hint(string keys, string label) =>
        "\n[<color=yellow><b>" + keys + "</b></color>] " + label;
}
