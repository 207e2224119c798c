/*
 * Plain data for portals. PortalInfo gathers one portal's id, name, position, rotation, owner and
 * flags. PortalVisibility marks a portal as private or public.
 */
#nullable disable

using UnityEngine;

namespace PortalNetwork.Portals
{
    internal enum PortalVisibility
    {
        Private,
        Public
    }

    internal struct PortalInfo
    {
        /// <summary>
        /// The portal's ZDO id.
        /// </summary>
        public ZDOID Id;
        public string Name;
        public string TagAuthor;
        public Vector3 Position;
        public Quaternion Rotation;
        // The owner's player id (Player.GetPlayerID).
        public long OwnerId;
        public PortalVisibility Visibility;
        public bool IsHome;
        public bool NameLocked;
    }
}
