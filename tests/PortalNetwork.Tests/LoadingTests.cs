// The plugin as the loader starts it, and SafePatcher's features.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Home;
using PortalNetwork.Network;
using PortalNetwork.Patches;
using PortalNetwork.Portals;
using UnityEngine;
using Xunit;

namespace PortalNetwork.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// Harmony gives null for a method that has never been patched, which Patched below has to
        /// allow for.
        /// </summary>
        private static HarmonyLib.Patches PatchesOf(Type type, string method) => Harmony.GetPatchInfo(AccessTools.Method(type, method));
        /// <summary>
        /// Comparing with true makes a null patch record count as not patched, and patches owned by
        /// other ids are not counted.
        /// </summary>
        private static bool Patched(Type type, string method) => PatchesOf(type, method)?.Owners.Contains(PortalNetworkPlugin.PluginGuid) == true;

        [Fact]
        public void Awake_splits_an_old_shortcut_binds_both_versions_settings_and_starts_every_part()
        {
            // The old one-line shortcut "H + LeftAlt" has to come out as key H with the Alt
            // modifier and be written back in the new two-setting form, while MaxChildren keeps
            // the value given.
            using var mod = ModHost.Load("[Home]\nSetHomeKey = H + LeftAlt\n\n[General]\nMaxChildren = 3\n");

            Assert.Equal(KeyCode.H, PortalNetworkPlugin._setHomeKey.Key);
            Assert.Equal(KeyModifier.Alt, PortalNetworkPlugin._setHomeKey.Modifier);
            Assert.Equal(3, Plugin.MaxChildren.Value);
            string saved = File.ReadAllText(mod.ConfigPath);
            Assert.Contains("SetHomeKey Modifier = Alt", saved);
            // MaxNameLength is absent from the loaded text, so finding it in the saved file shows
            // that missing settings are written out with their default of 20.
            Assert.Contains("MaxNameLength = 20", saved);
            Assert.True(ModHost.Logged("Portal Network 0.2.2 loaded"));
            // One patcher: both Teleport prefixes once each, the network's first.
            HarmonyLib.Patches teleport = PatchesOf(typeof(TeleportWorld), nameof(TeleportWorld.Teleport));
            // Ordering by descending priority puts the higher-priority prefix first, so
            // TeleportPatch must outrank TeleportWorld_Teleport_Patch.
            Assert.Equal(new[] { "TeleportPatch", "TeleportWorld_Teleport_Patch" },
                teleport.Prefixes.OrderByDescending(p => p.priority).Select(p => p.PatchMethod.DeclaringType.Name));

            Player host = GameHost.StartHost();
            Assert.Equal("Portals", PortalNetworkLocalization.Localize("$portalnetwork_panel_title"));
            ZDO home = GameHost.PlacePortal(new Vector3(5f, 0f, 0f), Quaternion.identity, "barn", 1L).GetComponent<ZNetView>().GetZDO();
            home.Set(PortalRegistry.HomeKey, true);
            // The home request must find the portal flagged with HomeKey and make it the home.
            PortalNetworkRpc.SendHomeRequest();
            Assert.True(HomePortal.IsHome(home.m_uid));
        }

        [Fact]
        public void DisabledFeatures_leaves_named_features_unpatched_and_warns_about_unknown_names()
        {
            // The list holds one known feature by its readable name, a blank entry and an unknown
            // name, and only the unknown name is checked for a warning.
            using var mod = ModHost.Load("[Debug]\nDisabledFeatures = portals always look connected, , Sparkles\n");

            Assert.False(Patched(typeof(TeleportWorld), nameof(TeleportWorld.HaveTarget)));
            Assert.False(SafePatcher.IsOn(PortalVisualPatches.Feature));
            Assert.True(SafePatcher.IsOn(Minimap_UpdatePlayerPins_Patch.Feature));
            Assert.True(Patched(typeof(Minimap), nameof(Minimap.UpdatePlayerPins)));
            Assert.True(ModHost.Logged("there is no feature called \"Sparkles\""));
        }

        /// <summary>
        /// Throwing MissingMethodException from a prefix makes a game member look gone at run time
        /// without changing the game's types.
        /// </summary>
        private static void GameMemberGone() => throw new MissingMethodException("Player", "IsTeleportable");

        [Fact]
        public void A_missing_member_at_run_time_turns_off_only_its_feature_or_in_the_core_the_whole_mod()
        {
            using var mod = ModHost.Load();
            GameHost.StartHost(new Vector3(0f, 0f, 3f));
            GameHost.PlacePortal(Vector3.zero, Quaternion.identity, "barn", 1L);
            // A separate Harmony id lets the finally block remove only these test patches and
            // leave the mod's own patches in place.
            var game = new Harmony("tests.game-changed");
            var gone = new HarmonyMethod(typeof(LoadingTests), nameof(GameMemberGone));
            try
            {
                // The portal-visual feature asks whether the nearby player may teleport.
                game.Patch(AccessTools.Method(typeof(Player), nameof(Player.IsTeleportable)), prefix: gone);
                // Two frames are run so the portal-visual code reaches IsTeleportable and fails;
                // after that only its UpdatePortal patch is removed, while Teleport stays patched
                // and the mod stays on.
                Frames.Run(2);
                Assert.False(SafePatcher.IsOn(PortalVisualPatches.Feature));
                Assert.True(SafePatcher.ModEnabled);
                Assert.False(Patched(typeof(TeleportWorld), "UpdatePortal"));
                Assert.True(Patched(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)));

                // The ping is core: the whole mod goes.
                game.Patch(AccessTools.Method(typeof(Chat), nameof(Chat.SendPing)), prefix: gone);
                ModHost.Press(KeyCode.P);
                Assert.False(SafePatcher.ModEnabled);
                Assert.True(ModHost.Logged("The mod is off"));
                Assert.False(Patched(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)));
            }
            finally { game.UnpatchAll(game.Id); }
        }
    }
}
