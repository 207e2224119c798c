// Stand-in for the game's start-up: GameHost (plumbing) builds a world with its server, joins clients,
// spawns the local player with the screens a player has, places portals, and tears it all down.
using UnityEngine;

public static class GameHost
{
    public static ZNet Server;
    public static ZNet Client;

    // A listen server with its own local player.
    public static Player StartHost(Vector3 position = default, string playerName = "Host", long playerId = 1L)
    {
        StartWorld(false);
        return SpawnLocalPlayer(position, playerName, playerId);
    }

    // A server without a player.
    public static ZNet StartDedicated()
    {
        StartWorld(true);
        return Server;
    }

    // A client joins the running server, becomes ZNet.instance and gets the local player.
    public static Player JoinClient(Vector3 position = default, string playerName = "Client", long playerId = 2L, string hostName = "client")
    {
        Client = ZNet.JoinClient(Server, hostName, playerName);
        return SpawnLocalPlayer(position, playerName, playerId);
    }

    // A portal built by the current side: its ZDO (tag, creator) and the object showing it.
    public static TeleportWorld PlacePortal(Vector3 position, Quaternion rotation, string tag = "", long creatorPlayerId = 0L)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "portal_wood".GetStableHashCode());
        zdo.Persistent = true;
        zdo.SetRotation(rotation);
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.Set(ZDOVars.s_creator, creatorPlayerId);
        ZDOMan.instance.m_portalObjects.Add(zdo);
        GameObject go = new GameObject("portal_wood");
        go.transform.position = position;
        go.transform.rotation = rotation;
        ZNetView.Attach(go, zdo).m_persistent = true;
        GameObject proximity = new GameObject("proximity");
        proximity.transform.SetParent(go.transform, false);
        GameObject targetFound = new GameObject("target_found");
        targetFound.transform.SetParent(go.transform, false);
        targetFound.SetActive(false);
        GameObject model = new GameObject("model", typeof(Renderer));
        model.transform.SetParent(go.transform, false);
        TeleportWorld portal = go.AddComponent<TeleportWorld>();
        portal.m_proximityRoot = proximity.transform;
        portal.m_target_found = targetFound;
        portal.m_model = model.GetComponent<Renderer>();
        go.AddComponent<TeleportWorldTrigger>();
        return portal;
    }

    // Destroys everything and clears every static the stand-ins keep.
    public static void Stop()
    {
        try { Frames.Reset(); }
        finally
        {
            Server = Client = null;
            Player.m_localPlayer = null;
            Player.m_debugMode = false;
            Application.isBatchMode = false;
            Player.s_players.Clear();
            ZInput.instance = null;
            Minimap.instance = null;
            TextInput.instance = null;
            Chat.instance = null;
            Console.instance = null;
            Menu.instance = null;
            InventoryGui.instance = null;
            StoreGui.instance = null;
            GameCamera.instance = null;
            ZNet.World = null;
            ZDOMan.instance = null;
            ZoneSystem.s_instance = null;
            RandEventSystem.s_instance = null;
            WorldGenerator.instance = null;
        }
    }

    private static void StartWorld(bool dedicated)
    {
        ZInput.instance = new ZInput();
        new GameObject("ZInput", typeof(ZInputUpdater));
        Server = ZNet.StartServer(dedicated);
        new GameObject("Game", typeof(Game), typeof(ZNetScene));
        new ZoneSystem();
        new RandEventSystem();
        new WorldGenerator();
    }

    // The local player's character ZDO and object, its entry in the server's player list, and the screens.
    private static Player SpawnLocalPlayer(Vector3 position, string playerName, long playerId)
    {
        ZNet side = ZNet.instance;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        zdo.Set(ZDOVars.s_playerID, playerId);
        zdo.Set(ZDOVars.s_playerName, playerName);
        side.LocalPlayerCharacterID = zdo.m_uid;
        Server.m_players.Add(new ZNet.PlayerInfo { m_name = playerName, m_position = position, m_characterID = zdo.m_uid, m_publicPosition = true });
        if (Minimap.instance == null)
        {
            new GameObject("Hud", typeof(TextInput), typeof(Chat), typeof(Console), typeof(Menu), typeof(InventoryGui), typeof(StoreGui));
            new GameObject("Minimap", typeof(Minimap));
            new GameObject("GameCamera", typeof(GameCamera));
        }
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        ZNetView.Attach(go, zdo).m_persistent = true;
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        return player;
    }
}
