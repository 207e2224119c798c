// Stand-in for the game's world objects: ZDOs with their values, the ZDO manager (one world shared by
// every side in the process), ZNetView linking a GameObject to its ZDO, and ZNetScene's prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public ObjectType Type;
    public bool Distant;
    // Plumbing: changed since the last save.
    public bool Dirty = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    // Values by key hash; bools are kept as ints.
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id) => m_uid = id;

    public bool IsDirty() => Dirty;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) { m_owner = owner; Dirty = true; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Dirty = true; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; Dirty = true; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { m_rotation = rotation; Dirty = true; }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        Dirty = true;
    }

    private void Put(int hash, object value) { m_values[hash] = value; Dirty = true; }
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static readonly string[] PortalPrefabs = { "portal_wood", "portal_stone", "portal" };
    private static readonly HashSet<int> s_portalHashes = new HashSet<int>(PortalPrefabs.Select(n => n.GetStableHashCode()));

    public static ZDOMan instance { get; internal set; }
    public List<ZDO> m_portalObjects = new List<ZDO>();
    // Plumbing: the objects the last PrepareSave gathered.
    public List<ZDO> LastSave = new List<ZDO>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.SessionID : 0;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public int NrOfObjects() => m_objectsByID.Count;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => Create(GetSessionID(), position, prefabHash);

    internal ZDO Create(long owner, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(owner, ++m_nextUid));
        zdo.SetOwner(owner);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // Only the owner may destroy; objects showing the ZDO go with it.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_portalObjects.Remove(zdo);
        foreach (ZNetView view in Resources.FindObjectsOfTypeAll<ZNetView>())
            if (view.GetZDO() == zdo) UnityEngine.Object.Destroy(view.gameObject);
    }

    // Every side shares this world, so there is nothing to send.
    public void ForceSendZDO(ZDOID id) { }

    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (s_portalHashes.Contains(zdo.GetPrefab())) portals.Add(zdo);
        portals.Sort((a, b) => a.m_uid.ID.CompareTo(b.m_uid.ID));
        return portals;
    }

    public void SetDirtyPortals()
    {
        foreach (ZDO zdo in m_portalObjects) zdo.Dirty = true;
    }

    public void PrepareSave()
    {
        LastSave = m_objectsByID.Values.Where(z => z.Dirty).OrderBy(z => z.m_uid.ID).ToList();
        foreach (ZDO zdo in LastSave) zdo.Dirty = false;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    /// <summary>
    /// The game's ZNetView takes or creates a ZDO when it wakes. A view here gets none that way, so
    /// GetZDO gives null until Attach sets one.
    /// </summary>
    private ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;

    // Plumbing: shows the ZDO through this object.
    public static ZNetView Attach(GameObject go, ZDO zdo)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null) view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        return view;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    // Inactive templates by name hash: the portal prefabs and the player.
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (string name in ZDOMan.PortalPrefabs.Append("Player"))
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            m_namedPrefabs[name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;
}
