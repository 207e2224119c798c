/*
 * Server side of the network: each Game.ConnectPortals first rebuilds the plan from every portal's
 * tag and corrects links that differ from it, then hides managed portals from GetPortalList until
 * the vanilla pass ends, so vanilla pairing neither sees nor relinks them. _plan and Hiding are
 * the shared state; Hiding is set only after Reconcile has stored a plan and is cleared by the
 * finalizer. Client list requests are answered from a freshly built plan.
 */
using System.Collections.Generic;
using System.Linq;
using PortalNetwork.Core;

namespace PortalNetwork
{
    internal static class ServerLinks
    {
        /// <summary>
        /// True only inside ConnectPortals after Reconcile succeeded; read by PortalListPatch.
        /// </summary>
        internal static bool Hiding;
        private static NetworkPlan<ZDOID> _plan;
        /// <summary>
        /// Starts empty, so a world with no networks logs nothing until networks appear and then
        /// vanish.
        /// </summary>
        private static string _lastSummary = "";

        internal static NetworkPlan<ZDOID> BuildPlan() =>
            NetworkPlan<ZDOID>.Build(
                ZDOMan.instance.GetPortalList().Select(z => new KeyValuePair<ZDOID, string>(z.m_uid, z.GetString(ZDOVars.s_tag, ""))),
                Plugin.MaxChildren.Value);

        // План последней сверки: по нему во время ConnectPortals прячутся
        // порталы сети.
        internal static NetworkPlan<ZDOID> PlanForHiding() => _plan;

        internal static void Reconcile()
        {
            // GetPortalList is read before Hiding is set, so every portal is seen here.
            _plan = BuildPlan();
            foreach (var portal in ZDOMan.instance.GetPortalList())
            {
                // Portals without a target in the plan keep whatever link they have.
                if (!_plan.TryGetTarget(portal.m_uid, out var target)) continue;
                if (portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != target)
                    SetConnection(portal, target);
            }
            LogChanges();
        }

        private static void SetConnection(ZDO portal, ZDOID target)
        {
            // SetConnection требует владельца у портала: у ванильного портала,
            // созданного клиентом, владельцем остаётся клиент, и установка
            // напрямую теряется. Поэтому у подключённого владельца связь
            // ставит его RPC.
            var owner = portal.GetOwner();
            // The link is set here when the portal has no owner, this session owns it, or its
            // owner is not a connected peer; ForceSendZDO then sends the change out.
            if (owner == 0 || owner == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(owner) == null)
            {
                portal.SetOwner(ZDOMan.GetSessionID());
                portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
                ZDOMan.instance.ForceSendZDO(portal.m_uid);
            }
            else
            {
                // Otherwise the owning peer is asked to set the link itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, "RPC_SetConnection", portal.m_uid, target);
            }
        }

        private static void LogChanges()
        {
            // Sorted so the text depends only on the networks, not on dictionary order, and the
            // comparison below skips unchanged repeats.
            var summary = string.Join("; ",
                _plan.Networks.Select(n => $"({n.Name}): {string.Join(", ", n.Children.Select(c => c.Label))}" +
                                           (n.Overflow > 0 ? $" и ещё {n.Overflow} сверх лимита" : ""))
                    .OrderBy(s => s, System.StringComparer.Ordinal)
                    .Concat(_plan.AmbiguousNetworks.OrderBy(s => s, System.StringComparer.Ordinal)
                    .Select(a => $"({a}): несколько центральных порталов, сеть не работает")));
            if (summary == _lastSummary) return;
            _lastSummary = summary;
            Plugin.Log.LogInfo($"Сети порталов: {(summary.Length > 0 ? summary : "нет")}");
        }

        internal static void OnListRequest(ZRpc rpc, ZPackage request)
        {
            // If anything throws, the error is logged and no reply goes out, so the client gives
            // up after its reply timeout.
            try
            {
                var id = request.ReadZDOID();
                // When disabled, or for an id that is not a working central portal, the reply has
                // an empty name and zero exits, which the client takes as a plain teleport.
                var network = Plugin.Enabled.Value ? BuildPlan().FindByParent(id) : null;
                var reply = new ZPackage();
                reply.Write(id);
                reply.Write(network?.Name ?? "");
                reply.Write(network?.Children.Count ?? 0);
                // Per-exit fields are written in the order OnListReply reads them.
                if (network != null)
                    foreach (var child in network.Children)
                    {
                        var zdo = ZDOMan.instance.GetZDO(child.Id);
                        reply.Write(child.Label);
                        reply.Write(child.Id);
                        reply.Write(zdo.GetPosition());
                        reply.Write(zdo.GetRotation());
                    }
                rpc.Invoke("PortalNetwork_ListReply", reply);
                Plugin.Log.LogInfo($"Сеть порталов: запрос списка {id}: выходов {network?.Children.Count ?? 0}.");
            }
            catch (System.Exception exception) { Plugin.Log.LogError($"Сеть порталов: запрос списка: {exception}"); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals))]
    internal static class ConnectPortalsPatch
    {
        private static void Prefix()
        {
            // Only an enabled server takes part; clients and disabled worlds keep vanilla linking.
            if (!Plugin.Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                SelfTest.CountVanillaCall();
                ServerLinks.Reconcile();
                // Set after Reconcile and only if it did not throw, so a failed reconcile leaves
                // GetPortalList unfiltered.
                ServerLinks.Hiding = true;
            }
            catch (System.Exception exception) { Plugin.Log.LogError($"Сеть порталов: связи: {exception}"); }
        }

        /// <summary>
        /// Harmony runs the finalizer after the original even when it throws, so filtering never
        /// outlasts the call.
        /// </summary>
        private static void Finalizer() => ServerLinks.Hiding = false;
    }

    // Пока идёт ConnectPortals, порталы сети скрыты от ванильного связывания.
    [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "GetPortalList")]
    internal static class PortalListPatch
    {
        private static void Postfix(List<ZDO> __result)
        {
            if (!ServerLinks.Hiding) return;
            var plan = ServerLinks.PlanForHiding();
            // Removes managed portals from the list handed to vanilla code; overflow exits and
            // plain portals stay visible.
            __result.RemoveAll(z => plan.IsManaged(z.m_uid));
        }
    }
}
