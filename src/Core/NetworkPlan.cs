/*
 * Turns (portal id, tag text) pairs into networks and a link table. Tags are parsed by PortalTag
 * and grouped by network name with ordinal comparison; a name with one central portal and at least
 * one exit becomes a Network, one with several central portals goes to AmbiguousNetworks. The
 * constructor then maps the central portal to its first exit and every kept exit back to the
 * central portal, which TryGetTarget and IsManaged read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PortalNetwork.Core
{
    public sealed class NetworkChild<TId>
    {
        public TId Id { get; }
        public string Label { get; }
        public NetworkChild(TId id, string label) { Id = id; Label = label; }
    }
    public sealed class Network<TId>
    {
        public string Name { get; }
        public TId ParentId { get; }
        public IReadOnlyList<NetworkChild<TId>> Children { get; }
        /// <summary>
        /// Number of exits beyond maxChildren; they are left out of Children and out of the link
        /// table.
        /// </summary>
        public int Overflow { get; }
        public Network(string name, TId parentId, IReadOnlyList<NetworkChild<TId>> children, int overflow)
        { Name = name; ParentId = parentId; Children = children; Overflow = overflow; }
    }

    // План сетей по тегам порталов: у каждой сети ровно один центральный портал и хотя бы
    // один выход. Выходы — по порядку меток, первые maxChildren, остальные — обычные порталы.
    public sealed class NetworkPlan<TId>
    {
        private readonly Dictionary<TId, TId> _targets = new Dictionary<TId, TId>();
        private readonly Dictionary<TId, Network<TId>> _byParent = new Dictionary<TId, Network<TId>>();

        public IReadOnlyList<Network<TId>> Networks { get; }
        // Имена сетей с несколькими центральными: такие сети не работают.
        public IReadOnlyList<string> AmbiguousNetworks { get; }

        private NetworkPlan(List<Network<TId>> networks, List<string> ambiguous)
        {
            Networks = networks;
            AmbiguousNetworks = ambiguous;
            foreach (var network in networks)
            {
                // Children[0] needs a non-empty list, which Build gives only when maxChildren is
                // at least 1.
                _byParent[network.ParentId] = network;
                // Центральный ведёт в первый выход, каждый выход — в центральный.
                _targets[network.ParentId] = network.Children[0].Id;
                foreach (var child in network.Children) _targets[child.Id] = network.ParentId;
            }
        }

        public static NetworkPlan<TId> Build(IEnumerable<KeyValuePair<TId, string>> portals, int maxChildren)
        {
            var parents = new Dictionary<string, List<TId>>(StringComparer.Ordinal);
            var children = new Dictionary<string, List<NetworkChild<TId>>>(StringComparer.Ordinal);
            foreach (var portal in portals)
            {
                var tag = PortalTag.Parse(portal.Value);
                // Tags of other kinds are ignored, and exits whose network has no central portal
                // never join a network.
                if (tag.Kind == PortalTagKind.Parent) Add(parents, tag.Network, portal.Key);
                else if (tag.Kind == PortalTagKind.Child) Add(children, tag.Network, new NetworkChild<TId>(portal.Key, tag.Label));
            }
            var networks = new List<Network<TId>>();
            var ambiguous = new List<string>();
            foreach (var parent in parents)
            {
                // With several central portals none of them is linked, and the exits stay
                // unmanaged.
                if (parent.Value.Count > 1) { ambiguous.Add(parent.Key); continue; }
                // Центральный без выходов — обычный портал.
                if (!children.TryGetValue(parent.Key, out var exits)) continue;
                // Ordinal order goes by character code, so "B" comes before "a" and "10" before
                // "2"; e.g. 12 exits with maxChildren 10 keep the first 10 and give Overflow 2.
                var ordered = exits.OrderBy(c => c.Label, StringComparer.Ordinal).ToList();
                networks.Add(new Network<TId>(parent.Key, parent.Value[0], ordered.Take(maxChildren).ToList(),
                    Math.Max(0, ordered.Count - maxChildren)));
            }
            return new NetworkPlan<TId>(networks, ambiguous);
        }

        private static void Add<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<T>();
            list.Add(value);
        }

        /// <summary>
        /// False for overflow exits, plain portals and ambiguous networks, so their links are left
        /// alone.
        /// </summary>
        public bool TryGetTarget(TId id, out TId target) => _targets.TryGetValue(id, out target);

        // Портал, которым управляет сеть: центральный или выход в пределах лимита.
        public bool IsManaged(TId id) => _targets.ContainsKey(id);

        /// <summary>
        /// Null for any id that is not the central portal of a working network.
        /// </summary>
        public Network<TId> FindByParent(TId parentId) => _byParent.TryGetValue(parentId, out var network) ? network : null;
    }
}
