// Stand-in for the game's networking: ZNet sessions and peers, ZRpc connections and routed RPCs.
// Every side lives in one process: a ZRpc pair delivers calls at once, and a delivery runs with
// ZNet.instance switched to the receiving side. Remote peers without a side keep routed calls in Inbox.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public long m_uid;
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public Vector3 m_position;
        public ZDOID m_characterID;
        public bool m_publicPosition;
    }

    private static ZNet s_instance;
    public static ZNet instance => s_instance;
    public static World World { get; set; }

    // Plumbing: this side's session id (what ZDOMan.GetSessionID returns while it is current).
    public long SessionID;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<string> m_adminList = new List<string>();
    private bool m_isServer, m_dedicated;
    private ZNet m_server;
    private string m_hostName = "";
    private ZDOID m_characterID;
    internal ZRoutedRpc m_routedRpc;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || (m_server != null && m_server.IsAdmin(m_hostName));

    // Set by the player side; a client's character id also reaches its peer on the server.
    public ZDOID LocalPlayerCharacterID
    {
        get => m_characterID;
        set
        {
            m_characterID = value;
            ZNetPeer onServer = m_server != null ? m_server.GetPeer(SessionID) : null;
            if (onServer != null) onServer.m_characterID = value;
        }
    }

    // A client sees the server's list; positions follow the characters' ZDOs.
    public List<PlayerInfo> GetPlayerList()
    {
        if (m_server != null) return m_server.GetPlayerList();
        for (int i = 0; i < m_players.Count; i++)
        {
            PlayerInfo info = m_players[i];
            ZDO zdo = ZDOMan.instance?.GetZDO(info.m_characterID);
            if (zdo == null) continue;
            info.m_position = zdo.GetPosition();
            m_players[i] = info;
        }
        return m_players;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        peer.m_rpc.m_net = this;
    }

    public void AddAdmin(string hostName)
    {
        if (!m_adminList.Contains(hostName)) m_adminList.Add(hostName);
    }

    // Plumbing: a new world with its server (dedicated or with a local player) as ZNet.instance.
    public static ZNet StartServer(bool dedicated)
    {
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_isServer = true;
        net.m_dedicated = dedicated;
        net.SessionID = 100000001L;
        s_instance = net;
        World = new World { m_uid = 1234567890L, m_name = "TestWorld" };
        ZDOMan.instance = new ZDOMan();
        net.m_routedRpc = new ZRoutedRpc(net);
        return net;
    }

    // Plumbing: a client joins the server in memory and becomes ZNet.instance; both share the world.
    public static ZNet JoinClient(ZNet server, string hostName = "client", string playerName = "")
    {
        ZNet client = new GameObject("ZNet client").AddComponent<ZNet>();
        client.SessionID = 200000001L + server.m_peers.Count;
        client.m_server = server;
        client.m_hostName = hostName;
        s_instance = client;
        client.m_routedRpc = new ZRoutedRpc(client);
        ZRpc onServer = new ZRpc(server, hostName), onClient = new ZRpc(client, "server");
        onServer.m_other = onClient;
        onClient.m_other = onServer;
        RunAs(server, () => server.OnNewConnection(new ZNetPeer { m_uid = client.SessionID, m_rpc = onServer, m_playerName = playerName }));
        client.OnNewConnection(new ZNetPeer { m_uid = server.SessionID, m_rpc = onClient, m_playerName = "" });
        return client;
    }

    // Plumbing: a peer on this server that only exists as data: a character ZDO with its player id,
    // a socket host name, a player list entry. Its end of the connection is peer.RemoteRpc.
    public ZNetPeer AddRemotePeer(long uid, string hostName, string playerName, long playerId, Vector3 position)
    {
        ZDO character = ZDOMan.instance.Create(uid, position, "Player".GetStableHashCode());
        character.Set(ZDOVars.s_playerID, playerId);
        character.Set(ZDOVars.s_playerName, playerName);
        ZRpc mine = new ZRpc(this, hostName), theirs = new ZRpc(null, "server");
        mine.m_other = theirs;
        theirs.m_other = mine;
        var peer = new ZNetPeer { m_uid = uid, m_rpc = mine, RemoteRpc = theirs, m_characterID = character.m_uid, m_playerName = playerName, m_refPos = position };
        OnNewConnection(peer);
        m_players.Add(new PlayerInfo { m_name = playerName, m_position = position, m_characterID = character.m_uid, m_publicPosition = true });
        return peer;
    }

    // Plumbing: runs an action with the given side as ZNet.instance (null: unchanged).
    public static void RunAs(ZNet side, Action action)
    {
        ZNet previous = s_instance;
        if (!ReferenceEquals(side, null)) s_instance = side;
        try { action(); }
        finally { s_instance = previous; }
    }

    // The server takes the world's state with it.
    private void OnDestroy()
    {
        if (ReferenceEquals(s_instance, this)) s_instance = null;
        if (!m_isServer) return;
        World = null;
        ZDOMan.instance = null;
        ZoneSystem.s_instance = null;
        RandEventSystem.s_instance = null;
        WorldGenerator.instance = null;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName;
    public Vector3 m_refPos;
    // Plumbing: routed calls sent to a peer that has no side in this process, and its end of the connection.
    public readonly List<ZRoutedRpc.RoutedCall> Inbox = new List<ZRoutedRpc.RoutedCall>();
    public ZRpc RemoteRpc;
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_host;
    public ZSocket(string host) => m_host = host;
    public string GetHostName() => m_host;
}

// One end of a connection; Invoke runs the other end's handler at once.
public class ZRpc
{
    internal ZRpc m_other;
    internal ZNet m_net;
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();

    public ZRpc(ZNet net, string remoteHost)
    {
        m_net = net;
        m_socket = new ZSocket(remoteHost);
    }

    public ISocket GetSocket() => m_socket;
    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, a) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, a) => f(rpc, ZRoutedRpc.Arg<T>(a, 0));

    public void Invoke(string method, params object[] parameters)
    {
        ZRpc to = m_other;
        if (to != null && to.m_functions.TryGetValue(method, out var f))
            ZNet.RunAs(to.m_net, () => f(to, ZRoutedRpc.Copy(parameters)));
    }
}

public class ZRoutedRpc
{
    public sealed record RoutedCall(long Sender, long Target, string Method, object[] Args);

    public const long Everybody = 0;
    public static event Action<ZRoutedRpc> Created;
    public static ZRoutedRpc instance => ZNet.instance != null ? ZNet.instance.m_routedRpc : null;

    private readonly ZNet m_net;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(ZNet net)
    {
        m_net = net;
        // The owner of a portal links it when the server asks.
        Register<ZDOID, ZDOID>("RPC_SetConnection", (sender, id, target) =>
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo != null && zdo.IsOwner()) zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        });
        Created?.Invoke(this);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0));
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = (s, a) => f(s, Arg<T1>(a, 0), Arg<T2>(a, 1));
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) =>
        m_functions[name] = (s, a) => f(s, Arg<T1>(a, 0), Arg<T2>(a, 1), Arg<T3>(a, 2));

    public long GetServerPeerID() => m_net.IsServer() ? m_net.SessionID : m_net.GetServerPeer()?.m_uid ?? 0;
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);
    public void InvokeRoutedRPC(long target, string method, params object[] parameters) => Route(m_net.SessionID, target, method, parameters);

    // Plumbing: the local handler runs as if the given peer had sent the call.
    public void DeliverFrom(long sender, string method, params object[] parameters) => Handle(sender, method, parameters);

    // Handles calls for this side; the server (or the sending client) passes them on to the peers.
    private void Route(long sender, long target, string method, object[] args)
    {
        long self = m_net.SessionID;
        if (target == self || target == Everybody) Handle(sender, method, args);
        if (target == self || (sender != self && !m_net.IsServer())) return;
        foreach (ZNetPeer peer in m_net.GetPeers().ToArray())
        {
            if (peer.m_uid == sender || (target != Everybody && target != peer.m_uid && m_net.IsServer())) continue;
            ZNet side = peer.m_rpc.m_other?.m_net;
            if (side != null) ZNet.RunAs(side, () => side.m_routedRpc.Route(sender, target, method, Copy(args)));
            else peer.Inbox.Add(new RoutedCall(sender, target, method, Copy(args)));
        }
    }

    private void Handle(long sender, string method, object[] args)
    {
        if (m_functions.TryGetValue(method, out var f)) ZNet.RunAs(m_net, () => f(sender, Copy(args)));
    }

    // Packages arrive as fresh copies read from the start.
    internal static object[] Copy(object[] args) => args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();

    internal static T Arg<T>(object[] args, int i) =>
        i >= args.Length ? default : args[i] is T t ? t : (T)Convert.ChangeType(args[i], typeof(T));
}
