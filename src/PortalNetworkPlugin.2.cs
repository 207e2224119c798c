/*
 * Binds every user setting to the BepInEx config file once, in Awake, and keeps each entry in a
 * static field that the rest of the mod reads for its current value. After binding, Awake
 * registers the mod's strings and network calls and then applies every Harmony patch in the
 * assembly, so patched code runs only after the settings exist. OnDestroy takes the patches off
 * again. The compatibility attribute requires every player in a session to have the mod, with
 * versions that match down to the minor number.
 */
namespace PortalNetwork;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using PortalNetwork.Network;
using UnityEngine;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class PortalNetworkPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "norvedor.portalnetwork";
    public const string PluginName = "Portal Network";
    public const string PluginVersion = "0.7.1";

    /// <summary>
    /// Each field is filled only by Awake, and the null-forgiving initialisers mean they stay null
    /// until then, so reading one before Awake would throw.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource _log = null!;
    internal static ConfigEntry<KeyboardShortcut> _toggleKey = null!;
    internal static ConfigEntry<KeyboardShortcut> _pingKey = null!;
    internal static ConfigEntry<KeyboardShortcut> _travelHomeKey = null!;
    internal static ConfigEntry<KeyboardShortcut> _setHomeKey = null!;
    internal static ConfigEntry<KeyboardShortcut> _goBackKey = null!;
    internal static ConfigEntry<float> _otherPinOpacity = null!;
    internal static ConfigEntry<bool> _groupByBiome = null!;
    internal static ConfigEntry<bool> _groupByDistance = null!;
    internal static ConfigEntry<float> _groupDistance = null!;
    internal static ConfigEntry<float> _playerIconTeleportSeconds = null!;
    internal static ConfigEntry<Color> _portalIconColour = null!;
    internal static ConfigEntry<Color> _homeIconColour = null!;
    internal static ConfigEntry<Color> _favouriteRingColour = null!;
    internal static ConfigEntry<float> _favouriteRingSize = null!;
    internal static ConfigEntry<float> _favouriteRingThickness = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        _log = Logger;

        // Toggle and ping both default to P; per their descriptions one works only with the map
        // open and the other only with no map or menu open.
        _toggleKey = Config.Bind("Map", "TogglePortalIcons", new KeyboardShortcut(KeyCode.P),
            "Press while the map is open to show or hide portal icons on it.");
        _pingKey = Config.Bind("Map", "PingLocation", new KeyboardShortcut(KeyCode.P),
            "Press while no map or menu is open to ping the spot you are looking at on everyone's map " +
            "(where you stand if you look at the sky).");
        _travelHomeKey = Config.Bind("Home", "TravelHomeKey", new KeyboardShortcut(KeyCode.H),
            "Press while looking at a portal, or with the portal map open, to travel to the home portal.");
        // The second KeyboardShortcut argument is a modifier, so this defaults to Left Alt plus H,
        // the same main key as travel home.
        _setHomeKey = Config.Bind("Home", "SetHomeKey", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
            "Press while looking at a portal to make it the world's home portal (admins and the host only).");
        _goBackKey = Config.Bind("Travel", "GoBackKey", new KeyboardShortcut(KeyCode.B),
            "Press while looking at a portal, or with the portal map open, to go back to the portal of your " +
            "last trip, like the portal list's \"Go back to\" button.");
        _groupByBiome = Config.Bind("PortalList", "GroupByBiome", false,
            "Split the portal list into a section per biome. Also set by the Biome button above the list.");
        _groupByDistance = Config.Bind("PortalList", "GroupByDistance", false,
            "Split the portal list into sections of portals near each other, such as the portals around one island. Also set by the Distance " +
            "button above the list.");
        // BepInEx keeps values read from the file within the range given, so grouping distance is
        // always between 50 and 5000 metres.
        _groupDistance = Config.Bind("PortalList", "GroupDistance", 600f,
            new ConfigDescription("When grouping by distance, portals this many metres or closer to each other share a section, and so do portals linked " +
                "through others. Lower it if portals on different islands end up together, raise it if one island's portals are split.",
                new AcceptableValueRange<float>(50f, 5000f)));
        _otherPinOpacity = Config.Bind("Map", "PickerOtherIconOpacity", 0.4f,
            new ConfigDescription("Opacity of non-portal map icons while choosing a destination portal (1 = unchanged, 0 = hidden).",
                new AcceptableValueRange<float>(0f, 1f)));
        _playerIconTeleportSeconds = Config.Bind("Map", "PlayerIconTeleportSeconds", 2f,
            new ConfigDescription("Seconds another player's map icon takes to move to where they teleported, however far it is (0 = instant).",
                new AcceptableValueRange<float>(0f, 30f)));

        // Colour entries go through BepInEx's colour converter, so they are written to the file as
        // hex text, as the descriptions state.
        _portalIconColour = Config.Bind("Icons", "PortalIconColour", Color.red,
            "Colour of portal icons on the map and minimap, as RRGGBBAA hex.");

        // Default is a mid green with full alpha.
        _homeIconColour = Config.Bind("Icons", "HomePortalColour", new Color(0.3f, 0.85f, 0.3f, 1f),
            "Colour of the home portal's icon on the map, its house in the portal list and its " +
            "hover text, as RRGGBBAA hex.");

        _favouriteRingColour = Config.Bind("Icons", "FavouriteColour", new Color(1f, 0.8f, 0.2f, 1f),
            "Colour of the ring around favourite portals' icons and of the favourite star in the portal list, " +
            "as RRGGBBAA hex.");
        // The ring's offset and thickness are fractions, with the offset measured from the icon
        // and the thickness from the ring, so they scale with icon size.
        _favouriteRingSize = Config.Bind("Icons", "FavouriteRingSize", 0.1f,
            new ConfigDescription("How far the ring around favourite portals' icons sits outside the icon, as a fraction of the icon's size.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        _favouriteRingThickness = Config.Bind("Icons", "FavouriteRingThickness", 0.04f,
            new ConfigDescription("Thickness of the ring around favourite portals' icons, as a fraction of the ring's size (0.5 = a filled circle).",
                new AcceptableValueRange<float>(0.01f, 0.5f)));

        // Done after all binds and before patching, so nothing patched can run before the mod's
        // strings and network calls are registered.
        Core.PortalNetworkLocalization.Register();
        PortalNetworkRpc.Register();

        // The Harmony ID is the plugin GUID; PatchAll applies every Harmony patch class in this
        // assembly under that ID.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
    }

    /// <summary>
    /// UnpatchSelf removes only patches made under this instance's ID; the null check covers Awake
    /// failing before the instance was made.
    /// </summary>
    private void OnDestroy() => _harmony?.UnpatchSelf();
}
