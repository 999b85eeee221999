// Stand-in for the game the plug-in patches: zones and locations, prefab references, the room
// database and small helpers, with only the members that the plug-in, the example and the tests
// use. No terrain: snapping to the ground moves nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s
{
    public int x, y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public sealed class ZoneSystem
{
    public enum SpawnMode { Full, Client, Ghost }

    public struct SectorIndex
    {
        public uint Sector;
    }

    private const float ZoneSize = 64f;
    // Zones -256…255 on each axis have a sector; others have none.
    private const int SectorRange = 256;
    internal const int SectorCount = 4 * SectorRange * SectorRange;

    public static ZoneSystem instance;

    public bool LocationsGenerated;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    internal static Vector2s GetZone(Vector3 position) =>
        new Vector2s((int)Math.Floor(position.x / ZoneSize + 0.5f), (int)Math.Floor(position.z / ZoneSize + 0.5f));

    public static SectorIndex SectorToIndex(int x, int z)
    {
        bool inside = x >= -SectorRange && x < SectorRange && z >= -SectorRange && z < SectorRange;
        return new SectorIndex { Sector = inside ? (uint)((z + SectorRange) * 2 * SectorRange + x + SectorRange) : uint.MaxValue };
    }
}

public sealed class ZoneLocation
{
    public string m_prefabName;
    public PrefabReference m_prefab;
    public float m_exteriorRadius;
    public float m_interiorRadius;
}

public sealed class Location : MonoBehaviour
{
    public bool m_useCustomInteriorTransform;
}

// A prefab that is loaded on demand: Asset is there only while someone holds a Load.
public sealed class PrefabReference
{
    private readonly GameObject m_asset;
    private int m_loads;

    internal PrefabReference(GameObject asset) => m_asset = asset;

    public string Name => m_asset.name;
    public GameObject Asset => m_loads > 0 ? m_asset : null;

    public void Load() => m_loads++;

    public void Release()
    {
        if (m_loads > 0) m_loads--;
    }
}

public sealed class DungeonDB
{
    public sealed class RoomData
    {
        public PrefabReference m_prefab;
        public Room.Theme m_theme;
        public bool m_enabled = true;

        public Room RoomInPrefab => m_prefab.Asset?.GetComponent<Room>();
    }

    public static DungeonDB instance;

    internal readonly List<RoomData> m_rooms = new List<RoomData>();

    public static List<RoomData> GetRooms() => instance.m_rooms;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? go.name : go.name.Substring(0, clone);
    }

    // FNV-1a over the UTF-16 code units: the same name gives the same hash in every run.
    internal static int StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public sealed class SnapToGround : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SnappAll()
    {
    }
}
