// Stand-in for the game the plug-in patches: the server, its network objects (ZDOs) and the scene
// registry, with only the members that the plug-in, the example and the tests use. Plain: no
// networking, ownership or persistence; a ZDO is kept by id and by zone sector.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZNet
{
    public static ZNet instance;

    private readonly bool m_isServer;

    internal ZNet(bool isServer) => m_isServer = isServer;

    public bool IsServer() => m_isServer;
}

public readonly record struct ZDOID(long UserID, uint ID);

public sealed class ZDO
{
    internal readonly ZDOID m_uid;
    internal readonly uint m_sector;
    private readonly int m_prefab;
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID uid, int prefab, uint sector)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_sector = sector;
    }

    public int GetPrefab() => m_prefab;

    public bool GetByteArray(int hash, out byte[] value) => m_byteArrays.TryGetValue(hash, out value);

    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_roomData = Utils.StableHash("roomData");
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;

    private uint m_nextUid = 1;
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID) => s_sessionID = sessionID;

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public int NrOfObjects() => m_objectsByID.Count;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        Vector2s zone = ZoneSystem.GetZone(position);
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), prefab, ZoneSystem.SectorToIndex(zone.x, zone.y).Sector);
        m_objectsByID.Add(zdo.m_uid, zdo);
        if (zdo.m_sector < (uint)m_objectsBySector.Length)
            (m_objectsBySector[zdo.m_sector] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        if (zdo.m_sector < (uint)m_objectsBySector.Length) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
    }
}

// A network object: on the server it gets a ZDO when it wakes, unless room placement for a client
// has that turned off.
public sealed class ZNetView : MonoBehaviour
{
    internal static bool m_disableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_disableInit || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.StableHash(Utils.GetPrefabName(gameObject)));
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // The object goes, its ZDO stays until someone destroys it.
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance.FindInstance(m_zdo) == this) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;

    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    internal void AddPrefab(GameObject prefab) => m_namedPrefabs[Utils.StableHash(prefab.name)] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(Utils.StableHash(name));

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    // The ZDO and the object go.
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.DestroyImmediate(go);
    }
}
