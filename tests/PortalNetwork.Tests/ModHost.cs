// Starts the mod as the game would for each test: the stand-in loader loads Jotunn and the mod
// (Awake, SafePatcher's patches) with a fresh config file, then the test starts a world through
// GameHost and drives it. Loading again in one process is a test's need only; the game starts a
// mod once, so the mod's once-only registries are emptied first.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PortalNetwork;
using PortalNetwork.Core;
using PortalNetwork.Map;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalNetwork.Tests
{
    internal sealed class ModHost : IDisposable
    {
        public readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "portalnetwork-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath => Path.Combine(ConfigDirectory, PortalNetworkPlugin.PluginGuid + ".cfg");

        public static ModHost Load(string config = null)
        {
            GameHost.Stop();
            Chainloader.Unload();
            LogSink.Lines.Clear();
            PortalMapPicker.Close();
            foreach (string name in new[] { "Owners", "Features", "Callees" })
                ((IDictionary)AccessTools.Field(typeof(SafePatcher), name).GetValue(null)).Clear();
            ((System.Collections.Generic.HashSet<string>)AccessTools.Field(typeof(SafePatcher), "Off").GetValue(null)).Clear();
            ((IList)AccessTools.Field(typeof(KeyBinding), "All").GetValue(null)).Clear();
            var host = new ModHost();
            Directory.CreateDirectory(host.ConfigDirectory);
            if (config != null) File.WriteAllText(host.ConfigPath, config);
            Chainloader.LoadPlugins(host.ConfigDirectory, typeof(Jotunn.Main).Assembly.Location, typeof(PortalNetworkPlugin).Assembly.Location);
            return host;
        }

        public static bool Logged(string part) => LogSink.Lines.Any(line => line.Contains(part));

        public static void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode k in held) Input.SetKey(k, true);
            Input.SetKey(key, true);
            Frames.Step();
            Input.SetKey(key, false);
            foreach (KeyCode k in held) Input.SetKey(k, false);
            Frames.Step();
        }

        public void Dispose()
        {
            GameHost.Stop();
            Chainloader.Unload();
            Input.Clear();
            try { Directory.Delete(ConfigDirectory, true); } catch (IOException) { }
        }
    }
}
