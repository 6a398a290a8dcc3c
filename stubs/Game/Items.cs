// Stand-in for the game: items, pieces, the object database, hits and the attack's terrain effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible { void Damage(HitData hit); }

public class HitData
{
    public struct DamageTypes { public float m_damage, m_pickaxe; }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public bool m_ranged;
    public int m_toolTier;
    private Character m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() { return m_attacker != null ? m_attacker : null; }
}

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        [System.Serializable]
        public class SharedData
        {
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
            public GameObject m_spawnOnHitTerrain;
            public PieceTable m_buildPieces;
            public bool m_useDurability = true;
            public float m_maxDurability = 100f;
            public float m_attackStamina = 6f;
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
    }
    public ItemData m_itemData = new ItemData();
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;
    public GameObject GetSelected() { return m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected] : null; }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_noInWater;
    public bool m_waterPiece;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, TerrainOp> m_terrainOps = new Dictionary<int, TerrainOp>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash)
    {
        foreach (var go in m_items) if (go != null && Utils.GetPrefabName(go.name).GetStableHashCode() == hash) return go;
        return null;
    }
    // Terrain ops are registered under the stable hash of their prefab's name.
    public void RegisterTerrainOp(TerrainOp op) { m_terrainOps[Utils.GetPrefabName(op.gameObject.name).GetStableHashCode()] = op; }
    public bool TryGetTerrainOp(int hash, out TerrainOp op) { return m_terrainOps.TryGetValue(hash, out op) && op != null; }
}

public class Attack
{
    // The weapon's terrain effect at the hit point; a TerrainOp on it applies itself as it wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackForce, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        // The prefab is spawned unrotated whatever randomRotation says, and nothing is checked
        // first; in the game a random rotation is used when asked, and a terrain-changing effect
        // is not spawned where a ward refuses access or inside a no-build location.
        if (prefab == null) return null;
        return GameWorld.Spawn(prefab, hitPoint, Quaternion.identity);
    }
}

// A breakable object (rocks): pickaxe or blunt damage wears it down; at zero it is removed through ZNetScene.
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public void Damage(HitData hit)
    {
        if (hit == null || hit.m_toolTier < m_minToolTier) return;
        m_health -= hit.m_damage.m_pickaxe + hit.m_damage.m_damage;
        if (m_health <= 0f) { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Object.Destroy(gameObject); }
    }
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 12f;
    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }
    public bool IsInside(Vector3 point, float radius, bool buildCheck)
    {
        var p = transform.position; float dx = point.x - p.x, dz = point.z - p.z;
        float r = m_exteriorRadius + radius;
        return dx * dx + dz * dz < r * r;
    }
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var l in s_allLocations) if (l != null && l.m_noBuild && l.IsInside(point, 0f, true)) return true;
        return false;
    }
}

// A ward: while enabled it denies building and digging within its radius (nobody is permitted here).
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }
    /// <summary>
    /// Any enabled ward whose radius plus the given radius reaches the point refuses, with flash
    /// and wardCheck ignored; in the game a ward admits its owner and permitted players and flashes
    /// when it refuses.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var a in m_allAreas)
        {
            if (a == null || !a.m_enabled) continue;
            var p = a.transform.position; float dx = point.x - p.x, dz = point.z - p.z, r = a.m_radius + radius;
            if (dx * dx + dz * dz < r * r) return false;
        }
        return true;
    }
}
