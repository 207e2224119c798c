// Stand-in for the mod loader's plugin base class and attributes, Paths, UnityInput and ThreadingHelper.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    // Takes its metadata from its BepInPlugin attribute; the config file lives in Paths.ConfigPath.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this stub falls back to the type's name. BepInEx
            // instead throws when a BaseUnityPlugin lacks that attribute.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            // This stub writes the file at once when it is absent. BepInEx passes false for
            // saveOnInit here, so the file first appears when a setting is bound.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
        public static IInputSystem Current { get; } = new LegacyInput();
    }

    // Runs queued actions on the main thread, in the first frame after they were queued.
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper _instance;
        private static readonly ManualLogSource Log = new ManualLogSource("ThreadingHelper");
        private readonly List<(int frame, Action action)> _queue = new List<(int, Action)>();

        public static ThreadingHelper Instance
            => _instance != null ? _instance : (_instance = new GameObject("ThreadingHelper").AddComponent<ThreadingHelper>());

        public void StartSyncInvoke(Action action)
        {
            lock (_queue) _queue.Add((Time.frameCount, action));
        }

        private void Update()
        {
            List<Action> due = new List<Action>();
            lock (_queue)
            {
                foreach (var item in _queue) if (item.frame < Time.frameCount) due.Add(item.action);
                _queue.RemoveAll(item => item.frame < Time.frameCount);
            }
            foreach (Action action in due)
            {
                try { action(); }
                catch (Exception e) { Log.LogError(e); }
            }
        }
    }
}
