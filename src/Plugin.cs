/*
 * Holds the log and the config entries that the other files read, and dispatches per-frame work.
 * Awake must run first, since every other file reads these static fields; Update then drives the
 * self-test in batch mode and the choice window otherwise.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PortalNetwork
{
    // Настройки и покадровая работа старой версии; запускает их PortalNetworkPlugin.
    internal static class Plugin
    {
        public const string Guid = "elralix.PortalNetwork";
        public const string Name = "Portal Network";
        public const string Version = "0.2.2";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxChildren;
        internal static ConfigEntry<int> MaxNameLength;
        internal static ConfigEntry<string> SelfTestMode;

        internal static void Awake(ConfigFile Config, BepInEx.Logging.ManualLogSource Logger)
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Сеть порталов: «(сеть)» ведёт в окно выбора, «(сеть)имя» — в «(сеть)». false — все порталы как в обычной игре.");
            // MaxChildren is read on the server when plans are built; NetworkPlan needs it to be
            // at least 1.
            MaxChildren = Config.Bind("General", "MaxChildren", 10, new ConfigDescription(
                "Сервер: сколько выходов может быть у одного центрального портала. Лишние работают как обычные порталы.",
                new AcceptableValueRange<int>(1, 10)));
            // Read only on the client, by PortalNameLimitPatch.
            MaxNameLength = Config.Bind("General", "MaxNameLength", 20, new ConfigDescription(
                "Клиент: сколько символов можно ввести в имя портала (в игре 10). Работает и при выключенной сети.",
                new AcceptableValueRange<int>(10, 40)));
            // Compared as exact strings: only "Run" and "Cleanup" have steps, and anything but
            // "Off" lets SelfTest cycle.
            SelfTestMode = Config.Bind("Debug", "SelfTest", "Off",
                "Только для тестовой копии. Run — создать три служебных портала «(st)» и записать в журнал их связи; Cleanup — удалить их по одному, проверяя связи; Off — выключено.");
            Log.LogInfo($"{Name} {Version} loaded: Enabled={Enabled.Value}, MaxChildren={MaxChildren.Value}, SelfTest={SelfTestMode.Value}");
        }

        internal static void Update()
        {
            // Batch mode has no graphics, so there is no window to drive; an exception is logged
            // each frame instead of leaving Update.
            try { if (Application.isBatchMode) SelfTest.Tick(); else ChoiceWindow.Update(); }
            catch (System.Exception exception) { Log.LogError($"Сеть порталов: Update: {exception}"); }
        }
    }
}
