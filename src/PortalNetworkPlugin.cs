/*
 * Binds the mod's key bindings and display settings into static fields that the rest of the mod
 * reads, then starts everything else. Awake binds every setting first, then applies the Harmony
 * patches through SafePatcher. Localization and the network RPCs are registered only if patching
 * succeeds. OnDestroy removes this instance's patches again, so a reload does not stack them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using PortalNetwork.Core;
using UnityEngine;

namespace PortalNetwork
{
    /// <summary>
    /// BepInEx refuses to load the plugin without Jotunn, and Jotunn requires every peer in a
    /// session to have the mod with a matching minor version.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class PortalNetworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        public const string PluginGuid = "norvedor.portalnetwork";
        public const string PluginName = "Portal Network";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These statics are assigned once in Awake and read from other classes, such as
        /// PortalKeyHint's hint table. Nothing reads them safely before Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource _log;
        internal static KeyBinding _toggleKey;
        internal static KeyBinding _pingKey;
        internal static KeyBinding _travelHomeKey;
        internal static KeyBinding _setHomeKey;
        internal static KeyBinding _goBackKey;
        internal static ConfigEntry<float> _otherPinOpacity;
        internal static ConfigEntry<bool> _groupByBiome;
        internal static ConfigEntry<bool> _groupByDistance;
        internal static ConfigEntry<float> _groupDistance;
        internal static ConfigEntry<float> _playerIconTeleportSeconds;
        internal static ConfigEntry<Color> _portalIconColour;
        internal static ConfigEntry<Color> _homeIconColour;
        internal static ConfigEntry<Color> _favouriteRingColour;
        internal static ConfigEntry<float> _favouriteRingSize;
        internal static ConfigEntry<float> _favouriteRingThickness;

        private Harmony _harmony;

        private void Awake()
        {
            _log = Logger;
            Plugin.Awake(Config, Logger);
            // Toggle and ping both default to P, and the descriptions tell them apart by whether
            // the map is open. Travel home and set home share H, with set home needing Alt, so
            // each pair must stay apart by context or modifier.
            _toggleKey = KeyBinding.Bind(Config, "Map", "TogglePortalIcons",
                KeyCode.P, KeyModifier.None,
                "Press while the map is open to show or hide portal icons on it.");
            _pingKey = KeyBinding.Bind(Config, "Map", "PingLocation",
                KeyCode.P, KeyModifier.None,
                "Press while no map or menu is open to ping the spot you are looking at " +
                "on everyone's map (where you stand if you look at the sky).");
            _travelHomeKey = KeyBinding.Bind(Config, "Home", "TravelHomeKey",
                KeyCode.H, KeyModifier.None,
                "Press while looking at a portal, or with the portal map open, to travel " +
                "to the home portal.");
            _setHomeKey = KeyBinding.Bind(Config, "Home", "SetHomeKey",
                KeyCode.H, KeyModifier.Alt,
                "Press while looking at a portal to make it the world's home portal " +
                "(admins and the host only).");
            _goBackKey = KeyBinding.Bind(Config, "Travel", "GoBackKey",
                KeyCode.B, KeyModifier.None,
                "Press while looking at a portal, or with the portal map open, to go back " +
                "to the portal of your last trip, like the portal list's \"Go back to\" button.");
            // Both grouping flags can be true at once; how they combine is decided by the list
            // code, not here.
            _groupByBiome = Config.Bind("PortalList", "GroupByBiome", false,
                "Split the portal list into a section per biome. Also set by the Biome " +
                "button above the list.");
            _groupByDistance = Config.Bind("PortalList", "GroupByDistance", false,
                "Split the portal list into sections of portals near each other, such as " +
                "the portals around one island. Also set by the Distance button above the list.");
            // AcceptableValueRange makes BepInEx clamp loaded or edited values into 50 to 5000, so
            // a hand-edited 10 is read back as 50.
            _groupDistance = Config.Bind("PortalList", "GroupDistance", 600f,
                new ConfigDescription(
                    "When grouping by distance, portals this many metres or closer to each " +
                    "other share a section, and so do portals linked through others. Lower " +
                    "it if portals on different islands end up together, raise it if one " +
                    "island's portals are split.",
                    new AcceptableValueRange<float>(50f, 5000f)));
            // Clamped to 0 to 1, so readers can use it directly as an alpha multiplier.
            _otherPinOpacity = Config.Bind("Map", "PickerOtherIconOpacity", 0.4f,
                new ConfigDescription(
                    "Opacity of non-portal map icons while choosing a destination portal " +
                    "(1 = unchanged, 0 = hidden).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _playerIconTeleportSeconds = Config.Bind("Map", "PlayerIconTeleportSeconds", 2f,
                new ConfigDescription(
                    "Seconds another player's map icon takes to move to where they " +
                    "teleported, however far it is (0 = instant).",
                    new AcceptableValueRange<float>(0f, 30f)));
            _portalIconColour = Config.Bind("Icons", "PortalIconColour", Color.red,
                "Colour of portal icons on the map and minimap, as RRGGBBAA hex.");
            _homeIconColour = Config.Bind("Icons", "HomePortalColour",
                new Color(0.3f, 0.85f, 0.3f, 1f),
                "Colour of the home portal's icon on the map, its house in the portal " +
                "list and its hover text, as RRGGBBAA hex.");
            _favouriteRingColour = Config.Bind("Icons", "FavouriteColour",
                new Color(1f, 0.8f, 0.2f, 1f),
                "Colour of the ring around favourite portals' icons and of the favourite " +
                "star in the portal list, as RRGGBBAA hex.");
            _favouriteRingSize = Config.Bind("Icons", "FavouriteRingSize", 0.1f,
                new ConfigDescription(
                    "How far the ring around favourite portals' icons sits outside the " +
                    "icon, as a fraction of the icon's size.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // The lower bound of 0.01 keeps the ring from vanishing, and the upper bound of 0.5
            // stops it growing past a filled disc.
            _favouriteRingThickness = Config.Bind("Icons", "FavouriteRingThickness", 0.04f,
                new ConfigDescription(
                    "Thickness of the ring around favourite portals' icons, as a fraction " +
                    "of the ring's size (0.5 = a filled circle).",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            // _harmony is assigned before patching so that OnDestroy can still unpatch whatever
            // SafePatcher applied, even if it reports failure.
            _harmony = new Harmony(PluginGuid);
            // On a false result Awake stops here, leaving the settings bound but localization and
            // the RPCs unregistered.
            if (!SafePatcher.PatchAll(_harmony, Config, Logger)) return;
            PortalNetworkLocalization.Register();
            Network.PortalNetworkRpc.Register();
        }

        // The older version's per-frame work: the self test on a dedicated server, the choice window elsewhere.
        private void Update() => Plugin.Update();

        private void OnDestroy()
        {
            // The null-conditional covers a plugin destroyed before Awake reached the Harmony
            // assignment.
            _harmony?.UnpatchSelf();
        }
    }
}
