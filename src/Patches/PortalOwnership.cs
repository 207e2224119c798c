/*
 * Keeps the names of the mod's privileged RPCs as shared constants. Changing one changes the name
 * that every user of these constants sends or listens for.
 */
namespace PortalNetwork.Patches
{
    // The names of the mod's privileged RPCs, in one place.
    internal static class PortalOwnership
    {
        internal const string SetVisibilityRpc = "RPC_PortalNetwork_SetVisibility";
        internal const string SetHomeRpc = "RPC_PortalNetwork_SetHome";
        internal const string SetNameLockRpc = "RPC_PortalNetwork_SetNameLock";
    }
}
