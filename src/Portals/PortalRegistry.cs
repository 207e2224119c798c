/*
 * Reads a portal's ZDO into a PortalInfo and decides who may change it. The game keeps the tag,
 * its author and the builder's player id on the ZDO; the mod keeps its own values (visibility,
 * home, name lock) on the same ZDO under the keys below, so they travel and save with the portal.
 * A value that was never set reads as the game's default: public, not home, not locked.
 */
namespace PortalNetwork.Portals;

using PortalNetwork.Core;

internal static class PortalRegistry
{
    internal static readonly int VisibilityKey = "PortalNetwork_Visibility".GetStableHashCode();
    internal static readonly int HomeKey = "PortalNetwork_Home".GetStableHashCode();
    internal static readonly int NameLockKey = "PortalNetwork_NameLocked".GetStableHashCode();

    internal static PortalInfo ToInfo(ZDO zdo) => new PortalInfo
    {
        Id = zdo.m_uid,
        Name = zdo.GetString(ZDOVars.s_tag, ""),
        TagAuthor = zdo.GetString(ZDOVars.s_tagauthor, ""),
        Position = zdo.GetPosition(),
        Rotation = zdo.GetRotation(),
        OwnerId = zdo.GetLong(ZDOVars.s_creator, 0L),
        // Every portal of the game is public, so an unset value is too.
        Visibility = (PortalVisibility)zdo.GetInt(VisibilityKey, (int)PortalVisibility.Public),
        IsHome = zdo.GetBool(HomeKey, false),
        NameLocked = zdo.GetBool(NameLockKey, false),
    };

    /// <summary>
    /// The builder or an admin. A requester who couldn't be identified (player id 0) never
    /// matches a builder, so only an admin flag lets them through.
    /// </summary>
    internal static bool CanChange(PortalInfo portal, Requester who) =>
        who.IsAdmin || (who.PlayerId != 0 && who.PlayerId == portal.OwnerId);

    // A locked name can still be changed by whoever may change the portal.
    internal static bool CanRename(PortalInfo portal, Requester who) => !portal.NameLocked || CanChange(portal, who);

    // The home is the world's, so only admins set it; the host counts as one.
    internal static bool CanSetHome(Requester who) => who.IsAdmin;
}
