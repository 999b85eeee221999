// Stand-in for the game the plug-in patches: the dedicated server's start. It makes the server's
// singletons and the content the plug-in works on: the forest-crypt rooms, a room of the Hildir
// crypt, the DG_ForestCrypt generator with the game's values, one generator of another dungeon and
// the location Crypt2. Sizes are in metres; each room is a box with doorways on its sides.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    private const Room.Theme Crypt = Room.Theme.ForestCrypt;

    // Once per process; a second call leaves the running world alone.
    public static void Start()
    {
        if (ZNet.instance != null) return;
        ZNet.instance = new ZNet(true);
        ZDOMan.instance = new ZDOMan(new Random().NextInt64(1, long.MaxValue));
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        DungeonDB.instance = new DungeonDB();

        foreach (string name in new[] { "Pickable_SurtlingCoreStand", "TreasureChest_forestcrypt", "Spawner_Skeleton", "forestcrypt_Door" })
            NetworkPrefab(name);

        // Doorways: x, y, z of the doorway and the way it faces (0 is +z, 90 is +x).
        var straight = new[] { D(0, 0, -4, 180), D(0, 0, 4, 0) };
        var four = new[] { D(0, 0, -6, 180), D(0, 0, 6, 0), D(6, 0, 0, 90), D(-6, 0, 0, 270) };
        var three = new[] { D(0, 0, -4, 180), D(4, 0, 0, 90), D(-4, 0, 0, 270) };
        AddRoom("forestcrypt_Entrance", Crypt, 8, 8, 8, three).m_entrance = true;
        AddRoom("forestcrypt_Corridor01", Crypt, 4, 8, 8, straight);
        AddRoom("forestcrypt_Corridor02", Crypt, 8, 8, 8, new[] { D(0, 0, -4, 180), D(4, 0, 0, 90) });
        AddRoom("forestcrypt_Hall01", Crypt, 12, 8, 12, four, "Spawner_Skeleton", "Spawner_Skeleton");
        AddRoom("forestcrypt_Hall02", Crypt, 8, 8, 8, three, "Spawner_Skeleton");
        AddRoom("forestcrypt_Hall03", Crypt, 12, 8, 12, four);
        AddRoom("forestcrypt_Hall04", Crypt, 8, 8, 8, three);
        // a level (8 m) up from the low doorway, and two levels down into the chasm
        AddRoom("forestcrypt_Stairs1", Crypt, 8, 16, 12, new[] { D(0, -4, -6, 180), D(0, 4, 6, 0), D(4, 4, 2, 90) });
        AddRoom("forestcrypt_Chasm01", Crypt, 8, 24, 12, new[] { D(0, 8, -6, 180), D(0, -8, 6, 0), D(4, -8, 2, 90) }, "Spawner_Skeleton");
        for (int i = 1; i <= 5; i++)
            AddRoom($"forestcrypt_BurialChamber0{i}", Crypt, 8, 8, 8, new[] { D(0, 0, -4, 180) }, "Pickable_SurtlingCoreStand", "TreasureChest_forestcrypt");
        AddRoom("forestcrypt_EndCap", Crypt, 4, 8, 0.2f, new[] { D(0, 0, -0.1f, 180) }).m_endCap = true;
        AddRoom("forestcrypt_Hildir_Hall01", Room.Theme.ForestCryptHildir, 12, 8, 12, four, "TreasureChest_forestcrypt");
        AddRoom("cave_Entrance", Room.Theme.Cave, 8, 8, 8, new[] { D(0, 0, 4, 0) }).m_entrance = true;
        AddRoom("cave_Tunnel01", Room.Theme.Cave, 8, 8, 8, straight);
        AddRoom("cave_EndCap", Room.Theme.Cave, 4, 8, 0.2f, new[] { D(0, 0, -0.1f, 180) }).m_endCap = true;

        GameObject crypt = NetworkPrefab("DG_ForestCrypt");
        ForestCryptGenerator(crypt);
        DungeonGenerator cave = NetworkPrefab("DG_Cave").AddComponent<DungeonGenerator>();
        cave.m_themes = Room.Theme.Cave;
        cave.m_maxRooms = 30;
        cave.m_minRooms = 10;

        GameObject location = GameObject.Asset("Crypt2");
        location.AddComponent<Location>();
        GameObject interior = Child(location, "DG_ForestCrypt", new Vector3(0f, 5000f, 0f), 0f);
        interior.AddComponent<ZNetView>();
        ForestCryptGenerator(interior);
        ZoneSystem.instance.m_locations.Add(new ZoneLocation
        {
            m_prefabName = "Crypt2", m_prefab = new PrefabReference(location), m_exteriorRadius = 10f, m_interiorRadius = 12f,
        });
        ZoneSystem.instance.LocationsGenerated = true;
    }

    // The game's values; the required list has the game's case slip at chambers 03–05.
    private static void ForestCryptGenerator(GameObject go)
    {
        DungeonGenerator gen = go.AddComponent<DungeonGenerator>();
        gen.m_themes = Crypt;
        gen.m_minRequiredRooms = 1;
        gen.m_requiredRooms = new List<string>
        {
            "forestcrypt_BurialChamber01", "forestcrypt_BurialChamber02", "forestcrypt_Burialchamber03",
            "forestcrypt_Burialchamber04", "forestcrypt_Burialchamber05",
        };
        gen.m_doorPrefab = ZNetScene.instance.GetPrefab("forestcrypt_Door");
    }

    private static GameObject NetworkPrefab(string name)
    {
        GameObject go = GameObject.Asset(name);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static (Vector3, float) D(float x, float y, float z, float yaw) => (new Vector3(x, y, z), yaw);

    private static Room AddRoom(string name, Room.Theme theme, float sx, float sy, float sz, (Vector3, float)[] doorways, params string[] contents)
    {
        GameObject go = GameObject.Asset(name);
        Room room = go.AddComponent<Room>();
        room.m_size = new Vector3(sx, sy, sz);
        foreach ((Vector3 at, float yaw) in doorways)
            Child(go, "Doorway", at, yaw).AddComponent<RoomConnection>();
        // network objects stand on the floor, in a row across the room
        for (int i = 0; i < contents.Length; i++)
            Child(go, contents[i], new Vector3(i - (contents.Length - 1) * 0.5f, -sy * 0.5f, 0f), 0f).AddComponent<ZNetView>();
        DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new PrefabReference(go), m_theme = theme });
        return room;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at, float yaw)
    {
        var go = new GameObject(name);
        go.transform.parent = parent.transform;
        go.transform.position = at;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return go;
    }
}
