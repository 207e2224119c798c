/*
 * Keeps two strings per character and per world in the local player's custom data. One is a set of
 * favourite portal keys joined with ';'. The other is a "from|to" pair holding the last trip. A
 * portal is identified only by its position rounded to whole metres. Every read and write needs
 * both a local player and a loaded world: without them, reads find nothing and writes are silently
 * dropped.
 */
namespace PortalNetwork.Portals;

using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Favourites and last-trip memory: per-character lists stored in the player's custom data,
/// keyed by world.
/// </summary>
internal static class PortalFavourites
{
    /// <summary>
    /// Both prefixes are completed with the world uid by TryGetWorldKey, giving one entry per
    /// world.
    /// </summary>
    private const string FavouritesPrefix = "PortalNetwork_Favourites_";
    private const string LastTripPrefix = "PortalNetwork_LastTrip_";
    private const char ListSeparator = ';';
    private const char TripSeparator = '|';

    /// <summary>
    /// Raw string the cached set was parsed from. It starts null, while an unset entry reads as "",
    /// so the first call always parses.
    /// </summary>
    private static string _cachedValue;
    private static HashSet<string> _cachedFavourites = new();

    /// <summary>
    /// Identifies a portal by its rounded position.
    /// </summary>
    internal static string Key(Vector3 position) => string.Format(
        CultureInfo.InvariantCulture,
        "{0},{1},{2}",
        Mathf.RoundToInt(position.x),
        Mathf.RoundToInt(position.y),
        Mathf.RoundToInt(position.z));

    /// <summary>
    /// Returns the shared cached set whenever the stored string is unchanged, so callers must not
    /// modify it. Empty segments are skipped, so "" or stray ';' separators add nothing.
    /// </summary>
    internal static HashSet<string> GetFavourites()
    {
        string value = TryGet(FavouritesPrefix, out string stored) ? stored : "";
        if (value == _cachedValue)
        {
            return _cachedFavourites;
        }

        HashSet<string> result = new();
        foreach (string key in value.Split(ListSeparator))
        {
            if (key.Length > 0)
            {
                result.Add(key);
            }
        }

        _cachedValue = value;
        _cachedFavourites = result;
        return result;
    }

    internal static void SetFavourite(PortalInfo portal, bool favourite)
    {
        // Works on a copy, because editing the cached instance would change what later callers see
        // even when Set writes nothing.
        HashSet<string> favourites = new(GetFavourites());
        string key = Key(portal.Position);
        // Add and Remove return false when nothing changes, so marking a favourite twice or
        // removing an absent one skips the write.
        bool changed = favourite ? favourites.Add(key) : favourites.Remove(key);
        if (changed)
        {
            Set(FavouritesPrefix, string.Join(ListSeparator.ToString(), favourites));
        }
    }

    /// <summary>
    /// Overwrites the previous trip, so only the latest is kept, for example "0,30,0|512,41,-200".
    /// </summary>
    internal static void RecordTrip(Vector3 from, Vector3 to) =>
        Set(LastTripPrefix, Key(from) + TripSeparator + Key(to));

    /// <summary>
    /// Where Go Back leads from here: the other end of the last recorded trip, or its
    /// arrival point when this portal is neither end.
    /// </summary>
    internal static bool TryGetGoBackKey(Vector3 current, out string key)
    {
        key = null;
        if (!TryGet(LastTripPrefix, out string stored))
        {
            return false;
        }

        // Any stored value not made of exactly two parts gives no Go Back target.
        string[] pair = stored.Split(TripSeparator);
        if (pair.Length != 2)
        {
            return false;
        }

        string here = Key(current);
        // For a stored trip "A|B": at B this gives A, at A it gives B, and at any other portal C
        // it gives B.
        key = here == pair[1] ? pair[0] : pair[1];
        // Fails when the chosen key is this portal itself, as with a stored trip "A|A" used from
        // A.
        return key != here;
    }

    /// <summary>
    /// Keying the custom data by world gives each world its own lists and memory rather than
    /// sharing them everywhere.
    /// </summary>
    private static bool TryGet(string prefix, out string value)
    {
        value = null;
        Player player = Player.m_localPlayer;
        // Short-circuits, so with no player or no world the result is false and value stays null.
        return player != null
            && TryGetWorldKey(prefix, out string key)
            && player.m_customData.TryGetValue(key, out value);
    }

    private static void Set(string prefix, string value)
    {
        Player player = Player.m_localPlayer;
        if (player != null && TryGetWorldKey(prefix, out string key))
        {
            player.m_customData[key] = value;
        }
    }

    private static bool TryGetWorldKey(string prefix, out string fullKey)
    {
        World world = ZNet.World;
        // The full key is the prefix followed by the world uid in invariant digits; with no world
        // it is null and the method reports false.
        fullKey = world?.m_uid.ToString(CultureInfo.InvariantCulture) is string uid ? prefix + uid : null;
        return world != null;
    }
}
