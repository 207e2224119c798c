/*
 * Each call to Tick checks that the local player and chat exist and the ping key is down, then
 * pings the point the camera looks at, found by a raycast of up to 1000 units; with no camera or
 * no hit, it pings the player's own position.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalNetwork.Map
{
    internal static class LocationPing
    {
        private const float MaxPingDistance = 1000f;

        /// <summary>
        /// Filled on first use from the named layers; zero means not yet built.
        /// </summary>
        private static int _rayMask;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Chat.instance == null || !PortalNetworkPlugin._pingKey.IsDown())
                return;
            if (!player.TakeInput())
                return;
            Chat.instance.SendPing(LookedAtPoint(player));
        }

        private static Vector3 LookedAtPoint(Player player)
        {
            if (GameCamera.instance == null)
                return player.transform.position;
            if (_rayMask == 0)
                _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            Transform cam = GameCamera.instance.transform;
            // Trigger colliders are ignored, so only solid colliders on these layers stop the ray.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, MaxPingDistance,
                    _rayMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return player.transform.position;
        }
    }
}
