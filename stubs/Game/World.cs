// Stand-in for the game's world services: Game (portal linking, stats), global keys, boss events,
// the biome map, localization, the content filter, string helpers and the platform ids (Splatform).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

public enum PlayerStatType { PortalsUsed }

public enum GlobalKeys { NoPortals, PassabilityBoss, BossHuntPassability }

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    // Plumbing: the player stats counted so far.
    public readonly Dictionary<PlayerStatType, float> Stats = new Dictionary<PlayerStatType, float>();

    private float m_connectTimer;

    private void Awake() => instance = this;

    // The server links portals every few seconds, as the game does.
    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || (m_connectTimer += Time.deltaTime) < 5f) return;
        m_connectTimer = 0f;
        ConnectPortals();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount) =>
        Stats[stat] = (Stats.TryGetValue(stat, out float value) ? value : 0f) + amount;

    // Drops links to missing portals or to ones with another tag, then pairs unlinked portals that
    // share a non-empty tag, both ways.
    public void ConnectPortals()
    {
        ZDOMan zdoMan = ZDOMan.instance;
        List<ZDO> portals = zdoMan.GetPortalList();
        foreach (ZDO portal in portals)
        {
            ZDOID targetId = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (targetId.IsNone()) continue;
            ZDO target = zdoMan.GetZDO(targetId);
            if (target == null || target.GetString(ZDOVars.s_tag) != portal.GetString(ZDOVars.s_tag))
                Link(portal, ZDOID.None);
        }
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(ZDOVars.s_tag);
            if (tag.Length == 0 || !Unlinked(portal)) continue;
            ZDO other = portals.FirstOrDefault(p => p != portal && Unlinked(p) && p.GetString(ZDOVars.s_tag) == tag);
            if (other == null) continue;
            Link(portal, other.m_uid);
            Link(other, portal.m_uid);
        }
    }

    private static bool Unlinked(ZDO portal) => portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    private static void Link(ZDO portal, ZDOID target)
    {
        portal.SetOwner(ZDOMan.GetSessionID());
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        ZDOMan.instance.ForceSendZDO(portal.m_uid);
    }
}

public class ZoneSystem
{
    internal static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance ??= new ZoneSystem();
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    public ZoneSystem() => s_instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);
    public void SetGlobalKey(GlobalKeys key, float value = 0f) => m_globalKeys[key] = value;
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}

public class RandEventSystem
{
    internal static RandEventSystem s_instance;
    public static RandEventSystem instance => s_instance ??= new RandEventSystem();
    // Plumbing: the name of the running boss event, or null.
    public string m_bossEvent;

    public RandEventSystem() => s_instance = this;

    public string GetBossEvent() => m_bossEvent;
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

// Biomes in rings of 1000 m around the world centre; the south of the far ring is AshLands, its north DeepNorth.
public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }

    public WorldGenerator() => instance = this;

    /// <summary>
    /// The game mixes noise into its biome choice, but this stub picks the biome only from the
    /// horizontal distance to the centre and, in the far ring, from the sign of z.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        switch ((int)(distance / 1000f))
        {
            case 0: return Heightmap.Biome.Meadows;
            case 1: return Heightmap.Biome.BlackForest;
            case 2: return Heightmap.Biome.Swamp;
            case 3: return Heightmap.Biome.Mountain;
            case 4: return Heightmap.Biome.Plains;
            case 5: return Heightmap.Biome.Mistlands;
            case 6:
            case 7: return point.z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
            default: return Heightmap.Biome.Ocean;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public static class StringExtensionMethods
{
    // Deterministic across runs (FNV-1a over the UTF-16 chars).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // These hashes do not match the game's own GetStableHashCode, which uses a different
            // algorithm, so any key hash computed here differs from the game's value for the same
            // name.
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}

// The game's word table; $tokens without a word stay as they are.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // The game's own words for the tokens the mod shows.
    private Localization()
    {
        foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            m_words["biome_" + biome.ToString().ToLowerInvariant()] = Regex.Replace(biome.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        m_words["KEY_Use"] = "E";
        m_words["piece_portal_tag"] = "Tag";
        m_words["msg_noteleport"] = "You can't teleport carrying that";
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class CensorShittyWords
{
    // Plumbing: words the filter masks.
    public static readonly List<string> BannedWords = new List<string>();

    public static string FilterUGC(string text, UGCType type, PlatformUserID author, long playerId, Action<string> onFiltered = null)
    {
        foreach (string word in BannedWords.Where(w => w.Length > 0))
            text = Regex.Replace(text, Regex.Escape(word), m => new string('*', m.Length), RegexOptions.IgnoreCase);
        onFiltered?.Invoke(text);
        return text;
    }
}

namespace Splatform
{
    public enum UGCType { Text }

    public readonly struct PlatformUserID
    {
        public static readonly PlatformUserID None = default;
        public string Id { get; }
        public PlatformUserID(string id) => Id = id;
        public override string ToString() => Id ?? "";
    }
}
