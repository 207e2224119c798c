/*
 * Build turns a flat list of items into picker groups. It first splits them by biome, sorted by
 * BiomeOrder. Then, optionally, it splits each biome into distance clusters found by union-find
 * over horizontal distance, ordering those clusters nearest to origin first. The item type is
 * generic, with position and biome supplied as delegates. Empty input gives an empty list, because
 * empty groups are never added. DirectionToken separately turns a relative position into a compass
 * localisation token.
 */
namespace PortalNetwork.Portals;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Packs the portals into the groups the picker shows under each heading: one heading per
/// biome, and under that a heading per distance cluster. With both off there is one group
/// holding them all.
/// </summary>
internal static class PortalGroups
{
    /// <summary>
    /// Order of the biome groups; biomes not listed go last.
    /// </summary>
    private static readonly Heightmap.Biome[] BiomeOrder =
    {
        Heightmap.Biome.Ocean, Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
        Heightmap.Biome.Swamp, Heightmap.Biome.AshLands, Heightmap.Biome.Plains, Heightmap.Biome.DeepNorth,
        Heightmap.Biome.Mountain, Heightmap.Biome.Mistlands, Heightmap.Biome.None,
    };

    /// <summary>
    /// Unlisted biomes get a rank one past the end, so they sort after every listed one; OrderBy is
    /// stable, so their relative order is kept.
    /// </summary>
    private static int BiomeRank(Heightmap.Biome biome)
    {
        int rank = Array.IndexOf(BiomeOrder, biome);
        return rank < 0 ? BiomeOrder.Length : rank;
    }

    /// <summary>
    /// Biome is None when grouping by biome is off. Centre is the plain mean of the items'
    /// positions, height included.
    /// </summary>
    internal sealed class Group<T>
    {
        public Heightmap.Biome Biome;
        public Vector3 Centre;
        public readonly List<T> Items = new();
    }

    internal static List<Group<T>> Build<T>(
        IEnumerable<T> items,
        Func<T, Vector3> position,
        Func<Vector3, Heightmap.Biome> biomeOf,
        bool byBiome,
        bool byDistance,
        Vector3 origin,
        float linkDistance)
    {
        List<T> list = items.ToList();
        List<Group<T>> result = new();

        if (!byBiome)
        {
            AddGroups(result, list, Heightmap.Biome.None, position, byDistance, origin, linkDistance);
            return result;
        }

        // biomeOf is evaluated once per item here, and never again afterwards.
        ILookup<Heightmap.Biome, T> byBiomeLookup = list.ToLookup(item => biomeOf(position(item)));
        foreach (Heightmap.Biome biome in byBiomeLookup.Select(g => g.Key).OrderBy(BiomeRank))
        {
            AddGroups(result, byBiomeLookup[biome].ToList(), biome, position, byDistance, origin, linkDistance);
        }
        return result;
    }

    private static void AddGroups<T>(List<Group<T>> result, List<T> items, Heightmap.Biome biome,
        Func<T, Vector3> position, bool byDistance, Vector3 origin, float linkDistance)
    {
        // The guard also keeps Centre from dividing by zero.
        if (items.Count == 0)
        {
            return;
        }

        if (!byDistance)
        {
            Group<T> group = new() { Biome = biome };
            group.Items.AddRange(items);
            group.Centre = Centre(group.Items, position);
            result.Add(group);
            return;
        }

        List<Vector3> points = new();
        foreach (T item in items)
        {
            points.Add(position(item));
        }

        List<Group<T>> clusters = new();
        // The indices point into items, because points was filled in the same order.
        foreach (List<int> indices in Clusters(points, linkDistance))
        {
            Group<T> group = new() { Biome = biome };
            group.Items.AddRange(indices.Select(i => items[i]));
            group.Centre = Centre(group.Items, position);
            clusters.Add(group);
        }
        // Distance ignores height, so a cluster straight above the player counts as near.
        result.AddRange(clusters.OrderBy(g => Utils.DistanceXZ(g.Centre, origin)));
    }

    /// <summary>
    /// Pairs within linkDistance on the XZ plane are joined, and joins chain. With linkDistance
    /// 100, A–B at 80 m and B–C at 80 m make one cluster even though A–C is 160 m. Every pair is
    /// checked, so the cost grows with the square of the count. Squared distances are compared,
    /// which avoids square roots.
    /// </summary>
    internal static List<List<int>> Clusters(IReadOnlyList<Vector3> points, float linkDistance)
    {
        int[] parent = Enumerable.Range(0, points.Count).ToArray();
        float reach = linkDistance * linkDistance;
        for (int a = 0; a < points.Count; a++)
        {
            for (int b = a + 1; b < points.Count; b++)
            {
                float dx = points[a].x - points[b].x;
                float dz = points[a].z - points[b].z;
                if (dx * dx + dz * dz <= reach)
                {
                    // Hangs a's root under b's root, merging the two sets.
                    parent[Find(parent, a)] = Find(parent, b);
                }
            }
        }

        Dictionary<int, List<int>> groups = new();
        for (int i = 0; i < points.Count; i++)
        {
            int root = Find(parent, i);
            if (!groups.TryGetValue(root, out List<int> members))
            {
                members = new List<int>();
                groups[root] = members;
            }
            // Members are added in ascending index order because i only increases.
            members.Add(i);
        }
        return groups.Values.ToList();
    }

    /// <summary>
    /// Path halving: each node visited is pointed at its grandparent, so later lookups take fewer
    /// steps.
    /// </summary>
    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    /// <summary>
    /// Requires at least one item; AddGroups guarantees this.
    /// </summary>
    private static Vector3 Centre<T>(List<T> items, Func<T, Vector3> position)
    {
        Vector3 sum = Vector3.zero;
        foreach (T item in items)
        {
            sum += position(item);
        }
        return sum / items.Count;
    }

    /// <summary>
    /// A portal's direction from the player as a compass token, north up.
    /// </summary>
    internal static string DirectionToken(Vector3 from, Vector3 to)
    {
        string[] names =
        {
            "$portalnetwork_dir_n", "$portalnetwork_dir_ne", "$portalnetwork_dir_e",
            "$portalnetwork_dir_se", "$portalnetwork_dir_s", "$portalnetwork_dir_sw",
            "$portalnetwork_dir_w", "$portalnetwork_dir_nw",
        };

        // Atan2(dx, dz) measures clockwise from +z (north) towards +x (east), and Repeat maps the
        // result into [0, 360). Example: a target 10 m east and 10 m north gives 45°.
        float bearing = Mathf.Repeat(Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg, 360f);
        // Divides into 45° sectors: 45° gives index 1, "ne". The % 8 wraps bearings of 337.5° and
        // above back to "n"; for example, 350° gives 7.78, which rounds to 8 and becomes 0.
        return names[Mathf.RoundToInt(bearing / 45f) % 8];
    }
}
