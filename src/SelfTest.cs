/*
 * Server check of the network links in batch mode. Tick waits 20 s of real time after the world
 * has objects, then every 5 s runs one numbered cycle: it logs timeScale and the ConnectPortals
 * count, runs that cycle's Run or Cleanup step, and calls ConnectPortals, whose prefix reconciles
 * links. Run creates three tagged portal ZDOs and checks their links at cycle 6; Cleanup removes
 * them one by one and checks how the central portal is relinked.
 */
using System.Linq;
using UnityEngine;

namespace PortalNetwork
{
    // Прогон на тестовой копии: тройка служебных порталов «(st)», циклы
    // ConnectPortals и запись в журнал: сколько было вызовов ванильного
    // метода, каков timeScale, как меняются связи между циклами.
    internal static class SelfTest
    {
        private const string Parent = "(st)";
        private const string Child1 = "(st)1";
        private const string Child2 = "(st)2";
        /// <summary>
        /// The three portals are placed 10 m apart along x from here.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(9000f, 500f, 3000f);
        private const float CycleSeconds = 5f;
        private const float AfterLoadSeconds = 20f;

        /// <summary>
        /// -1 means the start delay has not been set yet.
        /// </summary>
        private static float _nextAt = -1f;
        private static int _cycle;
        /// <summary>
        /// Counted by ConnectPortalsPatch, which calls CountVanillaCall only on an enabled server.
        /// </summary>
        private static int _vanillaCalls;

        internal static void CountVanillaCall() => _vanillaCalls++;

        internal static void Tick()
        {
            var mode = Plugin.SelfTestMode.Value;
            if (mode == "Off" || ZNet.instance == null || !ZNet.instance.IsServer()
                || Game.instance == null || ZDOMan.instance == null || ZDOMan.instance.NrOfObjects() == 0) return;

            // Real time keeps the schedule independent of Time.timeScale.
            var now = Time.realtimeSinceStartup;
            if (_nextAt < 0f) { _nextAt = now + AfterLoadSeconds; return; }
            // Run stops after 6 cycles and any other mode after 7; an unknown mode still cycles
            // and calls ConnectPortals with no step.
            if (now < _nextAt || _cycle >= (mode == "Run" ? 6 : 7)) return;
            _nextAt = now + CycleSeconds;
            _cycle++;
            Plugin.Log.LogInfo($"Самопроверка сети порталов: timeScale {Time.timeScale}, вызовов ConnectPortals всего {_vanillaCalls}.");
            // The step runs before ConnectPortals, so GetPortalList is not filtered when Find
            // reads it.
            if (mode == "Run") Run(_cycle);
            else if (mode == "Cleanup") Cleanup(_cycle);
            Game.instance.ConnectPortals();
        }

        private static void Run(int cycle)
        {
            if (cycle > 6) return;
            Report($"цикл {cycle}");
            // Five ConnectPortals calls (cycles 1 to 5) run before the check in cycle 6.
            if (cycle == 1) { Create(Parent, 0); Create(Child1, 1); Create(Child2, 2); return; }
            if (cycle == 6)
            {
                var parent = Find(Parent);
                var child1 = Find(Child1);
                var child2 = Find(Child2);
                // Expected links follow NetworkPlan: both exits point to the central portal, and
                // it points to "(st)1", which sorts before "(st)2".
                var ok = parent != null && child1 != null && child2 != null
                         && Link(child1) == parent.m_uid && Link(child2) == parent.m_uid && Link(parent) == child1.m_uid;
                Plugin.Log.LogInfo($"Самопроверка сети порталов: {(ok ? "ПРОЙДЕНА" : "НЕ ПРОЙДЕНА")} — связи пережили циклы ConnectPortals.");
            }
        }

        private static void Cleanup(int cycle)
        {
            if (cycle > 7) return;
            Report($"очистка, цикл {cycle}");
            ZDO parent, child2;
            switch (cycle)
            {
                // Each destroy is followed by two ConnectPortals calls before its check: destroy
                // at 1, check at 3; destroy at 3, check at 5.
                case 1: Destroy(Child1); break;
                case 3:
                    parent = Find(Parent);
                    child2 = Find(Child2);
                    Verdict("центральный перешёл на оставшийся выход", parent != null && child2 != null && Link(parent) == child2.m_uid);
                    Destroy(Child2);
                    break;
                case 5:
                    var orphan = Find(Parent);
                    // With no exits left the central portal forms no network, so Reconcile leaves
                    // it alone, and the check expects no link.
                    Verdict("без выходов центральный стал обычным порталом без связи", orphan != null && Link(orphan).IsNone());
                    Destroy(Parent);
                    break;
            }
        }

        private static void Verdict(string what, bool ok)
        {
            Plugin.Log.LogInfo($"Самопроверка сети порталов: {(ok ? "ПРОЙДЕНА" : "НЕ ПРОЙДЕНА")} — {what}.");
        }

        private static void Report(string when)
        {
            string Part(string tag)
            {
                var zdo = Find(tag);
                if (zdo == null) return $"{tag} нет";
                var target = ZDOMan.instance.GetZDO(Link(zdo));
                // A target id not found in ZDOMan is reported as unknown, apart from having no
                // link.
                return $"{tag} → {(target != null ? target.GetString(ZDOVars.s_tag, "") : (Link(zdo).IsNone() ? "нет связи" : "неизвестный"))}";
            }
            Plugin.Log.LogInfo($"Самопроверка сети порталов ({when}): {string.Join("; ", new[] { Parent, Child1, Child2 }.Select(Part))}");
        }

        private static ZDOID Link(ZDO zdo) => zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        /// <summary>
        /// First portal whose tag equals the text exactly; null when none.
        /// </summary>
        private static ZDO Find(string tag) => ZDOMan.instance.GetPortalList().FirstOrDefault(z => z.GetString(ZDOVars.s_tag, "") == tag);

        private static void Create(string tag, int index)
        {
            // An existing portal with the tag is reused, so Run can start again without
            // duplicates.
            if (Find(tag) != null) return;
            var prefab = ZNetScene.instance.GetPrefab("portal_wood");
            var view = prefab.GetComponent<ZNetView>();
            var hash = prefab.name.GetStableHashCode();
            // Only the ZDO is created, with the wood portal's hash, a position and a tag; the
            // flags are copied from that prefab's ZNetView.
            var zdo = ZDOMan.instance.CreateNewZDO(Origin + Vector3.right * (index * 10f), hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.Set(ZDOVars.s_tag, tag);
            Plugin.Log.LogInfo($"Самопроверка сети порталов: создан {tag} {zdo.m_uid}.");
        }

        private static void Destroy(string tag)
        {
            var zdo = Find(tag);
            if (zdo == null) return;
            // Ownership is taken for this session before the ZDO is destroyed.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            Plugin.Log.LogInfo($"Самопроверка сети порталов: удалён {tag}.");
        }
    }
}
