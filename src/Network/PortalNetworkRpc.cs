/*
 * The mod's requests and replies between clients and the server, registered with Jotunn's RPC
 * manager from Awake so they exist before any session does. A request carries no requester of its
 * own: the server resolves the sender with PlayerIdentity.Resolve and checks PortalRegistry before
 * it writes the portal's ZDO, so a refused request changes nothing. Results go back as replies: the
 * home to every client, a changed portal to every client, and a portal list or the asked-for home
 * to the asker. Replies register the same handler on both sides, because a host receives its own
 * replies as the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using PortalNetwork.Core;
using PortalNetwork.Home;
using PortalNetwork.Patches;
using PortalNetwork.Portals;
using PortalNetwork.UI;

namespace PortalNetwork.Network
{
    internal static class PortalNetworkRpc
    {
        private static CustomRPC _listRequest;
        private static CustomRPC _list;
        private static CustomRPC _homeRequest;
        private static CustomRPC _home;
        private static CustomRPC _setHome;
        private static CustomRPC _setVisibility;
        private static CustomRPC _setNameLock;
        private static CustomRPC _rename;
        private static CustomRPC _portalChanged;

        /// <summary>
        /// Callbacks waiting for a portal list, by the number their request carried.
        /// </summary>
        private static readonly Dictionary<int, Action<List<PortalInfo>>> PendingLists = new Dictionary<int, Action<List<PortalInfo>>>();
        private static int _nextRequest;

        internal static void Register()
        {
            NetworkManager rpc = NetworkManager.Instance;
            _listRequest = rpc.AddRPC("RPC_PortalNetwork_RequestList", OnListRequest, null);
            _list = rpc.AddRPC("RPC_PortalNetwork_List", OnList, OnList);
            _homeRequest = rpc.AddRPC("RPC_PortalNetwork_RequestHome", OnHomeRequest, null);
            _home = rpc.AddRPC("RPC_PortalNetwork_Home", OnHome, OnHome);
            _setHome = rpc.AddRPC(PortalOwnership.SetHomeRpc, OnSetHome, null);
            _setVisibility = rpc.AddRPC(PortalOwnership.SetVisibilityRpc, OnSetVisibility, null);
            _setNameLock = rpc.AddRPC(PortalOwnership.SetNameLockRpc, OnSetNameLock, null);
            _rename = rpc.AddRPC("RPC_PortalNetwork_Rename", OnRename, null);
            _portalChanged = rpc.AddRPC("RPC_PortalNetwork_PortalChanged", OnPortalChanged, OnPortalChanged);
        }

        // ---------------- client side: requests ----------------

        internal static void SendHomeRequest() => ToServer(_homeRequest, new ZPackage());

        internal static void SendSetHomeRequest(ZDOID portal, bool home)
        {
            ZPackage package = new ZPackage();
            package.Write(portal);
            package.Write(home);
            ToServer(_setHome, package);
        }

        internal static void SendVisibilityRequest(ZDOID portal, PortalVisibility visibility)
        {
            ZPackage package = new ZPackage();
            package.Write(portal);
            package.Write((int)visibility);
            ToServer(_setVisibility, package);
        }

        internal static void SendNameLockRequest(ZDOID portal, bool locked)
        {
            ZPackage package = new ZPackage();
            package.Write(portal);
            package.Write(locked);
            ToServer(_setNameLock, package);
        }

        internal static void SendRenameRequest(ZDOID portal, string name)
        {
            ZPackage package = new ZPackage();
            package.Write(portal);
            package.Write(name ?? "");
            ToServer(_rename, package);
        }

        /// <summary>
        /// Asks for the portals this player may see; onReply gets them when the server answers.
        /// </summary>
        internal static void SendListRequest(Action<List<PortalInfo>> onReply)
        {
            int request = ++_nextRequest;
            PendingLists[request] = onReply;
            ZPackage package = new ZPackage();
            package.Write(request);
            ToServer(_listRequest, package);
        }

        private static void ToServer(CustomRPC rpc, ZPackage package)
        {
            if (ZRoutedRpc.instance == null) return;
            rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), package);
        }

        // ---------------- server side ----------------

        private static IEnumerator OnListRequest(long sender, ZPackage package)
        {
            int request = package.ReadInt();
            Requester who = PlayerIdentity.Resolve(sender);
            List<PortalInfo> visible = new List<PortalInfo>();
            // Public portals for everyone, private ones only for those who may change them.
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                PortalInfo portal = PortalRegistry.ToInfo(zdo);
                if (portal.Visibility == PortalVisibility.Public || PortalRegistry.CanChange(portal, who)) visible.Add(portal);
            }
            ZPackage reply = new ZPackage();
            reply.Write(request);
            reply.Write(visible.Count);
            foreach (PortalInfo portal in visible) Write(reply, portal);
            _list.SendPackage(sender, reply);
            yield break;
        }

        private static IEnumerator OnHomeRequest(long sender, ZPackage package)
        {
            _home.SendPackage(sender, HomePackage(FindHome()));
            yield break;
        }

        private static IEnumerator OnSetHome(long sender, ZPackage package)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            bool home = package.ReadBool();
            if (zdo == null || !PortalRegistry.CanSetHome(PlayerIdentity.Resolve(sender))) yield break;
            // One home per world: setting a new one clears the old.
            if (home)
                foreach (ZDO other in ZDOMan.instance.GetPortalList())
                    if (other != zdo && other.GetBool(PortalRegistry.HomeKey, false)) other.Set(PortalRegistry.HomeKey, false);
            zdo.Set(PortalRegistry.HomeKey, home);
            _home.SendPackage(ZRoutedRpc.Everybody, HomePackage(FindHome()));
        }

        private static IEnumerator OnSetVisibility(long sender, ZPackage package)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            int visibility = package.ReadInt();
            Change(sender, zdo, PortalRegistry.CanChange, portal => portal.Set(PortalRegistry.VisibilityKey, visibility));
            yield break;
        }

        private static IEnumerator OnSetNameLock(long sender, ZPackage package)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            bool locked = package.ReadBool();
            Change(sender, zdo, PortalRegistry.CanChange, portal => portal.Set(PortalRegistry.NameLockKey, locked));
            yield break;
        }

        private static IEnumerator OnRename(long sender, ZPackage package)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            string name = package.ReadString();
            Change(sender, zdo, PortalRegistry.CanRename, portal => portal.Set(ZDOVars.s_tag, name));
            yield break;
        }

        /// <summary>
        /// Writes the portal only when the sender, as the server resolves them, is allowed, then
        /// tells every client about the changed portal.
        /// </summary>
        private static void Change(long sender, ZDO zdo, Func<PortalInfo, Requester, bool> allowed, Action<ZDO> write)
        {
            if (zdo == null || !allowed(PortalRegistry.ToInfo(zdo), PlayerIdentity.Resolve(sender))) return;
            write(zdo);
            Changed(zdo);
        }

        private static void Changed(ZDO zdo)
        {
            ZPackage package = new ZPackage();
            Write(package, PortalRegistry.ToInfo(zdo));
            _portalChanged.SendPackage(ZRoutedRpc.Everybody, package);
        }

        private static ZDOID FindHome()
        {
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                if (zdo.GetBool(PortalRegistry.HomeKey, false)) return zdo.m_uid;
            return ZDOID.None;
        }

        // ---------------- replies ----------------

        private static IEnumerator OnList(long sender, ZPackage package)
        {
            int request = package.ReadInt();
            int count = package.ReadInt();
            List<PortalInfo> portals = new List<PortalInfo>(count);
            for (int i = 0; i < count; i++) portals.Add(Read(package));
            // A reply nobody waits for, such as one meant for another client, is dropped.
            if (PendingLists.Remove(request, out Action<List<PortalInfo>> onReply)) onReply(portals);
            yield break;
        }

        private static IEnumerator OnHome(long sender, ZPackage package)
        {
            HomePortal.OnHomeReceived(package.ReadZDOID());
            yield break;
        }

        private static IEnumerator OnPortalChanged(long sender, ZPackage package)
        {
            PortalPickerPanel.UpdatePortal(Read(package));
            yield break;
        }

        private static ZPackage HomePackage(ZDOID home)
        {
            ZPackage package = new ZPackage();
            package.Write(home);
            return package;
        }

        private static void Write(ZPackage package, PortalInfo portal)
        {
            package.Write(portal.Id);
            package.Write(portal.Name ?? "");
            package.Write(portal.TagAuthor ?? "");
            package.Write(portal.Position);
            package.Write(portal.Rotation);
            package.Write(portal.OwnerId);
            package.Write((int)portal.Visibility);
            package.Write(portal.IsHome);
            package.Write(portal.NameLocked);
        }

        private static PortalInfo Read(ZPackage package) => new PortalInfo
        {
            Id = package.ReadZDOID(),
            Name = package.ReadString(),
            TagAuthor = package.ReadString(),
            Position = package.ReadVector3(),
            Rotation = package.ReadQuaternion(),
            OwnerId = package.ReadLong(),
            Visibility = (PortalVisibility)package.ReadInt(),
            IsHome = package.ReadBool(),
            NameLocked = package.ReadBool(),
        };
    }
}
