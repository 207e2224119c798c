/*
 * Holds the Feature name the portal-visual patches share, and the test they all use. A portal
 * counts as placed when it has a ZNetView that has a ZDO.
 */
namespace PortalNetwork.Patches;

/// <summary>
/// Shared by the patches that make placed portals always look connected.
/// </summary>
internal static class PortalVisualPatches
{
    public const string Feature = "Portals always look connected";

    internal static bool IsPlacedPortal(TeleportWorld portal)
    {
        ZNetView view = portal.GetComponent<ZNetView>();
        return view != null && view.GetZDO() != null;
    }
}
