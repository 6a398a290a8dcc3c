// Stand-in for the game: the world start (terrain, water, prefabs, network, chat, camera, local player) and host helpers.
using UnityEngine;

public static class GameWorld
{
    public const float Extent = 128f;
    // Prefab templates live under this inactive holder: active themselves (they answer component
    // searches as prefabs do) but asleep, without physics, until Instantiate copies them out.
    private static GameObject s_prefabs;

    // Starts a fresh world and returns the local player.
    public static Player Start()
    {
        Frame.Reset();
        Heightmap.ExcludeCollision = null;
        Heightmap.s_heightmaps.Clear(); Location.s_allLocations.Clear(); PrivateArea.m_allAreas.Clear(); Terminal.commands.Clear();
        Console.m_visible = Menu.m_visible = TextInput.m_visible = InventoryGui.m_visible = StoreGui.m_visible = Minimap.m_open = false;
        ZCursor.LockState = CursorLockMode.None;
        new ZDOMan(1001L);

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>().m_waterLevel = 30f;
        var db = main.AddComponent<ObjectDB>();
        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);

        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                var go = new GameObject("Heightmap " + i + "," + j);
                go.layer = LayerMask.NameToLayer("terrain");
                go.transform.position = new Vector3(-Extent + Heightmap.Size * (i + 0.5f), 0f, -Extent + Heightmap.Size * (j + 0.5f));
                go.AddComponent<Heightmap>().Build();
            }

        var water = new GameObject("WaterSurface");
        water.layer = LayerMask.NameToLayer("Water");
        water.transform.position = new Vector3(0f, ZoneSystem.instance.m_waterLevel - 0.05f, 0f);
        water.AddComponent<BoxCollider>().size = new Vector3(4f * Extent, 0.1f, 4f * Extent);
        water.AddComponent<WaterVolume>();

        // Terrain ops: the pickaxe's lowering effect and the hoe's actions.
        var dig = Template("digg_v3", "Default");
        Op(db, dig, s => { s.m_raise = true; s.m_raiseDelta = -0.5f; s.m_raiseRadius = 1.2f; s.m_raisePower = 0f; });
        System.Action<TerrainOp.Settings> raise = s => { s.m_raise = true; s.m_raiseDelta = 0.5f; s.m_raiseRadius = 2f; s.m_raisePower = 1f; };
        System.Action<TerrainOp.Settings> road = s =>
        {
            s.m_level = true; s.m_levelRadius = 2f; s.m_smooth = true; s.m_smoothRadius = 3f; s.m_smoothPower = 3f;
            s.m_paintCleared = true; s.m_paintRadius = 2f; s.m_paintType = TerrainOp.PaintType.Dirt;
        };
        Op(db, Template("raise_v2", "Default"), raise);
        Op(db, Template("mud_road_v2", "Default"), road);
        var hoe = new PieceTable();
        hoe.m_pieces.Add(HoePiece(db, "AddEarth", raise));
        hoe.m_pieces.Add(HoePiece(db, "SmoothSurface", road));
        hoe.m_pieces.Add(HoePiece(db, "PavedRoad", s =>
        {
            s.m_level = true; s.m_levelRadius = 1.5f; s.m_smooth = true; s.m_smoothRadius = 2.5f; s.m_smoothPower = 3f;
            s.m_paintCleared = true; s.m_paintRadius = 1.5f; s.m_paintType = TerrainOp.PaintType.Paved;
        }));
        hoe.m_pieces.Add(HoePiece(db, "LevelWall", s => { s.m_level = true; s.m_levelRadius = 1f; s.m_levelOffset = 1f; s.m_square = true; }));

        // A building piece that may not stand in water.
        var floor = Template("wood_floor", "piece");
        var floorPiece = floor.AddComponent<Piece>(); floorPiece.m_name = "Wood floor"; floorPiece.m_noInWater = true;
        floor.AddComponent<ZNetView>();
        var floorBox = floor.AddComponent<BoxCollider>(); floorBox.center = new Vector3(0f, 0.1f, 0f); floorBox.size = new Vector3(2f, 0.2f, 2f);
        scene.AddPrefab(floor);
        var hammer = new PieceTable(); hammer.m_pieces.Add(floor);

        var pickaxe = Item(db, "Pickaxe", s => { s.m_damages.m_pickaxe = 20f; s.m_toolTier = 2; s.m_spawnOnHitTerrain = dig; });
        var hoeItem = Item(db, "Hoe", s => { s.m_buildPieces = hoe; s.m_maxDurability = 200f; });
        var hammerItem = Item(db, "Hammer", s => { s.m_buildPieces = hammer; s.m_maxDurability = 200f; });

        // Scenery that SceneryPolicy may clear: a tree and a rock.
        var tree = Template("Beech1", "Default");
        tree.AddComponent<ZNetView>(); tree.AddComponent<TreeBase>();
        var trunk = tree.AddComponent<CapsuleCollider>(); trunk.radius = 0.4f; trunk.height = 8f; trunk.center = new Vector3(0f, 4f, 0f);
        tree.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(0f, 5f, 0f), new Vector3(5f, 10f, 5f));
        scene.AddPrefab(tree);
        var rock = Template("Rock_4", "static_solid");
        rock.AddComponent<ZNetView>(); rock.AddComponent<Destructible>();
        var rockBox = rock.AddComponent<BoxCollider>(); rockBox.center = new Vector3(0f, 0.75f, 0f); rockBox.size = new Vector3(2f, 1.5f, 2f);
        rock.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(0f, 0.75f, 0f), new Vector3(2f, 1.5f, 2f));
        scene.AddPrefab(rock);

        var location = new GameObject("NoBuildLocation");
        location.transform.position = Ground(-60f, -60f);
        location.AddComponent<Location>();

        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("MessageHud").AddComponent<MessageHud>();

        var player = new GameObject("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.transform.position = Ground(0f, 0f);
        var body = player.AddComponent<CapsuleCollider>(); body.radius = 0.4f; body.height = 1.8f; body.center = new Vector3(0f, 0.9f, 0f);
        player.AddComponent<ZNetView>();
        var p = player.AddComponent<Player>();
        Player.m_localPlayer = p;
        foreach (var item in new[] { pickaxe, hoeItem, hammerItem })
        {
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            p.GetInventory().Add(new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = item, m_durability = shared.m_maxDurability });
        }
        p.EquipItem(p.GetInventory()[0]);

        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        cam.transform.position = p.GetEyePoint();
        cam.transform.LookAt(Ground(0f, 10f));
        return p;
    }

    // Instantiates a prefab template; the copy wakes (Awake) at the given place.
    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var go = Object.Instantiate(prefab, position, rotation);
        if (go != null && !go.activeSelf) go.SetActive(true);
        return go;
    }

    // The highest ground surface (heightmap or any other terrain-layer collider) at x,z.
    public static Vector3 Ground(float x, float z)
    {
        float y = float.NegativeInfinity;
        foreach (var h in Physics.RaycastAll(new Vector3(x, 1000f, z), Vector3.down, 2000f, LayerMask.GetMask("terrain")))
            y = System.Math.Max(y, h.point.y);
        return new Vector3(x, float.IsNegativeInfinity(y) ? WorldGenerator.GetHeight(x, z) : y, z);
    }

    private static GameObject Template(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static void Op(ObjectDB db, GameObject go, System.Action<TerrainOp.Settings> set)
    {
        var op = go.AddComponent<TerrainOp>();
        set(op.m_settings);
        db.RegisterTerrainOp(op);
    }

    private static GameObject HoePiece(ObjectDB db, string name, System.Action<TerrainOp.Settings> set)
    {
        var go = Template(name, "piece");
        go.AddComponent<Piece>().m_name = name;
        Op(db, go, set);
        return go;
    }

    private static GameObject Item(ObjectDB db, string name, System.Action<ItemDrop.ItemData.SharedData> set)
    {
        var go = Template(name, "item");
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        set(drop.m_itemData.m_shared);
        drop.m_itemData.m_durability = drop.m_itemData.m_shared.m_maxDurability;
        db.m_items.Add(go);
        return go;
    }
}
