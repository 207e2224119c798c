/*
 * The prefix snapshots each player pin's object, position and name before the game updates them.
 * The postfix pairs the game's pin list with its player info list by index and compares against
 * that snapshot. Per-pin travel state lives in a weak table keyed by the pin. When a player's real
 * position jumps more than TeleportDistance between frames, a speed is set so the icon covers the
 * gap in the configured seconds. Each frame the icon then moves from where it was shown towards
 * the real position until it arrives.
 */
namespace PortalNetwork.Patches;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PortalNetwork.Core;
using UnityEngine;

/// <summary>
/// Eases player icons towards their real positions after a teleport instead of letting them jump.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerPins))]
[Feature(Feature)]
internal static class Minimap_UpdatePlayerPins_Patch
{
    public const string Feature = "Player icons after teleport";

    /// <summary>
    /// Distance moved counted as a teleport rather than ordinary movement. Keeps walking and
    /// sailing unaffected.
    /// </summary>
    private const float TeleportDistance = 100f;

    /// <summary>
    /// Target is the last real position seen, used to detect the next jump.
    /// </summary>
    private sealed class PinTravel
    {
        public Vector3 Target;

        /// <summary>Metres per second to close the gap at; 0 while resting.</summary>
        public float Speed;
    }

    /// <summary>
    /// A weak table, so entries disappear together with pins the game discards.
    /// </summary>
    private static readonly ConditionalWeakTable<Minimap.PinData, PinTravel> Travels = new();

    // State from the Prefix for the Postfix to compare against.
    private static readonly List<Minimap.PinData> PinsBefore = new();
    private static readonly List<Vector3> PositionsBefore = new();
    private static readonly List<string> NamesBefore = new();

    private static void Prefix(Minimap __instance)
    {
        PinsBefore.Clear();
        PositionsBefore.Clear();
        NamesBefore.Clear();
        foreach (Minimap.PinData pin in __instance.m_playerPins)
        {
            PinsBefore.Add(pin);
            PositionsBefore.Add(pin.m_pos);
            NamesBefore.Add(pin.m_name);
        }
    }

    private static void Postfix(Minimap __instance, float dt)
    {
        List<Minimap.PinData> pins = __instance.m_playerPins;
        List<ZNet.PlayerInfo> players = __instance.m_tempPlayerInfo;
        // Read every frame, so a config change applies to the next teleport; zero or less means
        // snapping.
        float seconds = PortalNetworkPlugin._playerIconTeleportSeconds.Value;

        // Stops at the shorter list, so extra pins or players are left as the game set them.
        for (int i = 0; i < pins.Count && i < players.Count; i++)
        {
            Minimap.PinData pin = pins[i];
            Vector3 target = players[i].m_position;

            // A fresh list entry means the player (re)joined, so there is nothing to ease from.
            if (i >= PinsBefore.Count || !ReferenceEquals(PinsBefore[i], pin) || NamesBefore[i] != players[i].m_name)
            {
                // Remove comes first because ConditionalWeakTable.Add throws on an existing key;
                // the new entry starts resting with speed 0.
                Travels.Remove(pin);
                Travels.Add(pin, new PinTravel { Target = target });
                continue;
            }

            // A pin seen for the first time gets a resting entry whose Target is the current
            // position.
            PinTravel travel = Travels.GetValue(pin, _ => new PinTravel { Target = target });
            // The icon's position from before the game's update this frame, so easing continues
            // from where it was shown.
            Vector3 before = PositionsBefore[i];

            // A jump further than ordinary movement is a teleport: ease the icon over the
            // configured seconds, or snap it when none are set.
            if (Vector3.Distance(target, travel.Target) > TeleportDistance)
            {
                // Measured from the shown icon, so a jump during easing still completes in the set
                // time. Example: a 3000 m gap with 2 seconds gives 1500 m/s, which is 30 m per
                // frame at 50 fps.
                travel.Speed = seconds > 0f ? Vector3.Distance(before, target) / seconds : float.PositiveInfinity;
            }
            // Updated every frame, so only a single-frame move over 100 m starts easing.
            travel.Target = target;

            // Resting pins keep whatever position the game gave them.
            if (travel.Speed <= 0f)
            {
                continue;
            }

            // MoveTowards never overshoots, so arrival shows up as exact equality below.
            Vector3 next = float.IsPositiveInfinity(travel.Speed)
                ? target
                : Vector3.MoveTowards(before, target, travel.Speed * dt);

            // Back to resting on arrival, so later ordinary movement is not eased.
            if (next == target)
            {
                travel.Speed = 0f;
            }

            // Requests a pin redraw only when the icon actually moved.
            if (next != pin.m_pos)
            {
                pin.m_pos = next;
                __instance.m_pinUpdateRequired = true;
            }
        }
    }
}
