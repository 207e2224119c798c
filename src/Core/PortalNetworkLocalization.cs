/*
 * The mod's English strings. Register hands every $portalnetwork_ token the mod uses to Jotunn's
 * localization, which adds them to the game's own table; Localize then runs text through the
 * game's localization, so the game's tokens ($KEY_Use, $biome_...) resolve in the same pass.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace PortalNetwork.Core
{
    internal static class PortalNetworkLocalization
    {
        /// <summary>
        /// Keys are the tokens without their leading '$', as the localization table stores them.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "portalnetwork_default_name", "Portal" },
            { "portalnetwork_dir_n", "N" }, { "portalnetwork_dir_ne", "NE" }, { "portalnetwork_dir_e", "E" },
            { "portalnetwork_dir_se", "SE" }, { "portalnetwork_dir_s", "S" }, { "portalnetwork_dir_sw", "SW" },
            { "portalnetwork_dir_w", "W" }, { "portalnetwork_dir_nw", "NW" },
            { "portalnetwork_go_back", "Go back to" },
            { "portalnetwork_go_back_hint", "Go back" },
            { "portalnetwork_group_biome", "Biome" },
            { "portalnetwork_group_distance", "Distance" },
            { "portalnetwork_group_here", "Here" },
            { "portalnetwork_group_other", "Other" },
            { "portalnetwork_here", "here" },
            { "portalnetwork_home_portal", "Home portal" },
            { "portalnetwork_name_locked", "This portal's name is locked" },
            { "portalnetwork_name_locked_status", "Name locked" },
            { "portalnetwork_no_last_portal", "No trip to go back from yet" },
            { "portalnetwork_no_matches", "No portal matches the search" },
            { "portalnetwork_no_other_portals", "No other portals yet" },
            { "portalnetwork_panel_title", "Portals" },
            { "portalnetwork_private_suffix", "private" },
            { "portalnetwork_remove_home_hint", "Remove home" },
            { "portalnetwork_search_placeholder", "Search portals" },
            { "portalnetwork_set_home_hint", "Set as home" },
            { "portalnetwork_toggle_hint", "Make public or private" },
            { "portalnetwork_toggle_icons_hint", "Portal icons" },
            { "portalnetwork_travel_home_hint", "Travel home" },
            { "portalnetwork_visibility", "Visibility" },
            { "portalnetwork_visibility_private", "Private" },
            { "portalnetwork_visibility_public", "Public" },
        };

        internal static void Register()
        {
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", English);
        }

        // Without the game's localization (no world loaded yet) the text is returned unchanged.
        internal static string Localize(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
    }
}
