// Stand-in for the game the plug-in patches: rooms, their connections and the dungeon generator,
// with the members the plug-in patches and reads. The layout comes from the seed and the
// generator's fields alone: rooms grow from open connections, turned by quarter turns, inside the
// zone box and without overlapping. Methods the plug-in patches are kept out of line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = System.Random;

public sealed class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        Cave = 4,
        ForestCrypt = 8,
        ForestCryptHildir = 16,
    }

    public bool m_entrance;
    public bool m_endCap;
    public Vector3 m_size;
    public float m_weight = 1f;
    public int m_placeOrder;
    public int m_seed;

    public int GetHash() => Utils.StableHash(Utils.GetPrefabName(gameObject));

    internal RoomConnection[] GetConnections() => gameObject.GetComponentsInChildren<RoomConnection>();
}

// A doorway on a room's side, facing out of the room along its own forward axis.
public sealed class RoomConnection : MonoBehaviour
{
    public int m_placeOrder;

    public bool TestContact(RoomConnection other) => Vector3.Distance(transform.position, other.transform.position) < 0.1f;
}

public sealed class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon }

    public Algorithm m_algorithm;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public Vector3 m_zoneCenter;
    public int m_maxRooms = 40;
    public int m_minRooms = 20;
    public int m_minRequiredRooms;
    public List<string> m_requiredRooms = new List<string>();
    public bool m_alternativeFunctionality;
    public Room.Theme m_themes;
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn;
    public GameObject m_doorPrefab;

    // One generator builds at a time, so the working lists are shared.
    private static readonly List<DungeonDB.RoomData> m_availableRooms = new List<DungeonDB.RoomData>();
    private static readonly List<Room> m_placedRooms = new List<Room>();
    private static readonly List<RoomConnection> m_openConnections = new List<RoomConnection>();
    private static readonly List<RoomConnection> m_doorConnections = new List<RoomConnection>();
    private static readonly List<DungeonDB.RoomData> m_loadedRooms = new List<DungeonDB.RoomData>();
    private static Random m_random = new Random(0);

    private int m_generatedSeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        m_generatedSeed = seed;
        Clear();
        m_random = new Random(seed);
        SetupAvailableRooms();
        GenerateRooms(mode);
        if (mode == ZoneSystem.SpawnMode.Full) Save();
        SnapToGround.SnappAll();
        foreach (DungeonDB.RoomData rd in m_loadedRooms) rd.m_prefab.Release();
        m_loadedRooms.Clear();
    }

    public int GetSeed() => m_generatedSeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        foreach (Room room in gameObject.GetComponentsInChildren<Room>())
            UnityEngine.Object.DestroyImmediate(room.gameObject);
        m_placedRooms.Clear();
        m_openConnections.Clear();
        m_doorConnections.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAvailableRooms()
    {
        m_availableRooms.Clear();
        foreach (DungeonDB.RoomData rd in DungeonDB.GetRooms())
        {
            if (!rd.m_enabled || (rd.m_theme & m_themes) == 0) continue;
            rd.m_prefab.Load();
            m_loadedRooms.Add(rd);
            m_availableRooms.Add(rd);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateRooms(ZoneSystem.SpawnMode mode)
    {
        List<DungeonDB.RoomData> entrances = m_availableRooms.FindAll(rd => rd.RoomInPrefab.m_entrance);
        if (entrances.Count == 0) return;
        PlaceRoom(entrances[m_random.Next(entrances.Count)], transform.position, transform.rotation, null, mode);
        for (int i = 0; i < m_maxRooms; i++)
        {
            PlaceOneRoom(mode);
            if (m_placedRooms.Count > m_minRooms && RequiredPlaced() >= m_minRequiredRooms) break;
        }
        PlaceEndCaps(mode);
        PlaceDoors(mode);
    }

    private int RequiredPlaced()
    {
        int count = 0;
        foreach (Room room in m_placedRooms)
            if (m_requiredRooms.Contains(Utils.GetPrefabName(room.gameObject))) count++;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceOneRoom(ZoneSystem.SpawnMode mode)
    {
        if (m_openConnections.Count == 0) return;
        RoomConnection connection = m_openConnections[m_random.Next(m_openConnections.Count)];
        List<DungeonDB.RoomData> rooms = m_availableRooms.FindAll(rd => !rd.RoomInPrefab.m_entrance && !rd.RoomInPrefab.m_endCap);
        if (rooms.Count == 0) return;
        DungeonDB.RoomData pick = m_alternativeFunctionality ? PickWeighted(rooms) : rooms[m_random.Next(rooms.Count)];
        if (!PlaceRoom(connection, pick, mode)) return;
        m_openConnections.Remove(connection);
        m_doorConnections.Add(connection);
    }

    private DungeonDB.RoomData PickWeighted(List<DungeonDB.RoomData> rooms)
    {
        float total = 0f;
        foreach (DungeonDB.RoomData rd in rooms) total += rd.RoomInPrefab.m_weight;
        float at = (float)m_random.NextDouble() * total;
        foreach (DungeonDB.RoomData rd in rooms)
        {
            at -= rd.RoomInPrefab.m_weight;
            if (at < 0f) return rd;
        }
        return rooms[rooms.Count - 1];
    }

    // Turns the room so that one of its connections faces the open one; refuses a room that
    // leaves the zone box or overlaps a placed room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlaceRoom(RoomConnection connection, DungeonDB.RoomData roomData, ZoneSystem.SpawnMode mode)
    {
        Room room = roomData.RoomInPrefab;
        RoomConnection[] ends = room.GetConnections();
        Transform end = ends[m_random.Next(ends.Length)].transform;
        Quaternion rot = connection.transform.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(end.rotation);
        Vector3 pos = connection.transform.position - rot * end.position;
        if (!InsideZone(room, pos, rot)) return false;
        foreach (Room placed in m_placedRooms)
            if (Overlap(room, pos, rot, placed)) return false;
        PlaceRoom(roomData, pos, rot, connection, mode);
        return true;
    }

    private bool InsideZone(Room room, Vector3 pos, Quaternion rot)
    {
        Bounds(room, pos, rot, out Vector3 c, out Vector3 h);
        Vector3 zc = m_zoneCenter, zh = m_zoneSize * 0.5f;
        return Math.Abs(c.x - zc.x) + h.x <= zh.x + 0.01f && Math.Abs(c.y - zc.y) + h.y <= zh.y + 0.01f &&
               Math.Abs(c.z - zc.z) + h.z <= zh.z + 0.01f;
    }

    private bool Overlap(Room room, Vector3 pos, Quaternion rot, Room placed)
    {
        Bounds(room, pos, rot, out Vector3 a, out Vector3 ha);
        Bounds(placed, placed.transform.position, placed.transform.rotation, out Vector3 b, out Vector3 hb);
        const float touch = 0.1f;
        return Math.Abs(a.x - b.x) < ha.x + hb.x - touch && Math.Abs(a.y - b.y) < ha.y + hb.y - touch &&
               Math.Abs(a.z - b.z) < ha.z + hb.z - touch;
    }

    // The room's box in the generator's frame: its centre and half size.
    private void Bounds(Room room, Vector3 pos, Quaternion rot, out Vector3 centre, out Vector3 half)
    {
        Quaternion inverse = Quaternion.Inverse(transform.rotation);
        centre = inverse * (pos - transform.position);
        bool turned = Math.Abs((inverse * rot * new Vector3(1f, 0f, 0f)).z) > 0.5f;
        Vector3 s = room.m_size;
        half = new Vector3(turned ? s.z : s.x, s.y, turned ? s.x : s.z) * 0.5f;
    }

    // Makes the room under the generator. For a client that is all; otherwise its network objects
    // get ZDOs and the room joins the layout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Room PlaceRoom(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        GameObject go;
        ZNetView.m_disableInit = mode == ZoneSystem.SpawnMode.Client;
        try { go = UnityEngine.Object.Instantiate(roomData.m_prefab.Asset, pos, rot); }
        finally { ZNetView.m_disableInit = false; }
        go.transform.parent = transform;
        Room room = go.GetComponent<Room>();
        if (mode == ZoneSystem.SpawnMode.Client) return room;

        room.m_placeOrder = fromConnection != null ? fromConnection.m_placeOrder + 1 : 0;
        Vector3 local = m_useCustomInteriorTransform ? pos - transform.position : pos;
        room.m_seed = (int)local.x * 4271 + (int)local.y * 9187 + (int)local.z * 2134;
        if (m_addBaseSeedToRandomSpawn) room.m_seed += GetSeed();
        m_placedRooms.Add(room);
        AddOpenConnections(room, fromConnection);
        return room;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddOpenConnections(Room room, RoomConnection fromConnection)
    {
        foreach (RoomConnection c in room.GetConnections())
        {
            if (fromConnection != null && c.TestContact(fromConnection)) continue;
            c.m_placeOrder = room.m_placeOrder;
            m_openConnections.Add(c);
        }
    }

    // Each open connection tries the end caps in turn until one fits; the open list keeps them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceEndCaps(ZoneSystem.SpawnMode mode)
    {
        List<DungeonDB.RoomData> caps = m_availableRooms.FindAll(rd => rd.RoomInPrefab.m_endCap);
        foreach (RoomConnection connection in m_openConnections.ToArray())
            foreach (DungeonDB.RoomData cap in caps)
                if (PlaceRoom(connection, cap, mode)) break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceDoors(ZoneSystem.SpawnMode mode)
    {
        if (m_doorPrefab == null) return;
        foreach (RoomConnection c in m_doorConnections)
            UnityEngine.Object.Instantiate(m_doorPrefab, c.transform.position, c.transform.rotation).transform.parent = transform;
    }

    // s_roomData: the room count, then per room its hash, position and Euler angles.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(m_placedRooms.Count);
            foreach (Room room in m_placedRooms)
            {
                Vector3 p = room.transform.position, e = room.transform.rotation.eulerAngles;
                writer.Write(room.GetHash());
                writer.Write(p.x); writer.Write(p.y); writer.Write(p.z);
                writer.Write(e.x); writer.Write(e.y); writer.Write(e.z);
            }
        }
        zdo.Set(ZDOVars.s_roomData, stream.ToArray());
    }
}
