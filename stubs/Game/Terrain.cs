// Stand-in for the game: generated ground, heightmaps, their terrain edits (TerrainComp), terrain ops and water.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class WorldGenerator
{
    // Rolling ground about 34 m high; past x = 70 it falls to a lake bed near 26-28 m (sea level 30).
    public static float GetHeight(float x, float z)
    {
        // The game's WorldGenerator derives height from seeded biome noise; this stub's ground is
        // this single fixed formula, the same in every world.
        float t = Mathf.Clamp01((x - 70f) / 20f);
        return 34f + 1.5f * System.MathF.Sin(x / 23f) * System.MathF.Cos(z / 31f) + 0.01f * x - 8.5f * t * t * (3f - 2f * t);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class WaterVolume : MonoBehaviour { }

public class Heightmap : MonoBehaviour
{
    public const int Cells = 128, Verts = Cells + 1;
    public const float Scale = 0.5f, Size = Cells * Scale;
    // Where this returns true the heightmap's collider has no surface (the upstream plugin's voxel ground).
    public static System.Func<float, float, bool> ExcludeCollision;
    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_x0, m_z0;
    internal float[] m_base, m_heights;
    internal Color[] m_paint;
    private TerrainComp m_comp;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    // The map covers [x0, x0 + 64) x [z0, z0 + 64) around its transform (the centre).
    internal void Build()
    {
        var c = transform.position; m_x0 = c.x - Size / 2; m_z0 = c.z - Size / 2;
        m_base = new float[Verts * Verts];
        for (int j = 0; j < Verts; j++) for (int i = 0; i < Verts; i++) m_base[j * Verts + i] = WorldGenerator.GetHeight(m_x0 + i * Scale, m_z0 + j * Scale);
        m_heights = (float[])m_base.Clone();
        var col = gameObject.AddComponent<HeightFieldCollider>();
        col.Min = new Vector2(m_x0, m_z0); col.Max = new Vector2(m_x0 + Size, m_z0 + Size);
        col.Height = (x, z) => ExcludeCollision != null && ExcludeCollision(x, z) ? float.NaN : GetHeight(x, z);
        m_comp = gameObject.AddComponent<TerrainComp>();
        m_comp.Init(this);
    }

    public float GetHeight(float x, float z)
    {
        float fx = Mathf.Clamp((x - m_x0) / Scale, 0f, Cells), fz = Mathf.Clamp((z - m_z0) / Scale, 0f, Cells);
        int i = System.Math.Min((int)fx, Cells - 1), j = System.Math.Min((int)fz, Cells - 1);
        float tx = fx - i, tz = fz - j;
        int k = j * Verts + i;
        float a = m_heights[k] + (m_heights[k + 1] - m_heights[k]) * tx;
        float b = m_heights[k + Verts] + (m_heights[k + Verts + 1] - m_heights[k + Verts]) * tx;
        return a + (b - a) * tz;
    }

    // Unpainted ground is clear (0,0,0,0); the nearest vertex's paint otherwise.
    public Color GetPaintMask(Vector3 point)
    {
        if (m_paint == null) return new Color(0f, 0f, 0f, 0f);
        int i = Mathf.Clamp(Mathf.RoundToInt((point.x - m_x0) / Scale), 0, Cells), j = Mathf.Clamp(Mathf.RoundToInt((point.z - m_z0) / Scale), 0, Cells);
        return m_paint[j * Verts + i];
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_comp == null) { m_comp = gameObject.AddComponent<TerrainComp>(); m_comp.Init(this); }
        return m_comp;
    }

    // Heights = generated base + the TerrainComp's edits; paint from its paint mask. The collider reads the result.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        var comp = GetAndCreateTerrainCompiler();
        for (int k = 0; k < m_heights.Length; k++) m_heights[k] = comp.m_modifiedHeight[k] ? m_base[k] + comp.m_levelDelta[k] : m_base[k];
        if (comp.m_paintMask != null) m_paint = (Color[])comp.m_paintMask.Clone();
    }

    internal bool Contains(float x, float z) { return x >= m_x0 && x < m_x0 + Size && z >= m_z0 && z < m_z0 + Size; }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps) if (h.Contains(point.x, point.z)) return h;
        return null;
    }

    // Adds every heightmap whose area lies within radius of point (horizontally).
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var h in s_heightmaps)
        {
            float dx = System.Math.Max(0f, System.Math.Max(h.m_x0 - point.x, point.x - (h.m_x0 + Size)));
            float dz = System.Math.Max(0f, System.Math.Max(h.m_z0 - point.z, point.z - (h.m_z0 + Size)));
            if (dx * dx + dz * dz <= radius * radius && !heightmaps.Contains(h)) heightmaps.Add(h);
        }
    }
}

public class TerrainComp : MonoBehaviour
{
    public Heightmap m_hmap;
    public bool m_initialized;
    public float[] m_levelDelta;
    public bool[] m_modifiedHeight;
    public Color[] m_paintMask;

    internal void Init(Heightmap hmap)
    {
        // Edits live only in these local arrays, whereas the game's TerrainComp also stores them
        // on its networked object so they persist and sync to other peers.
        m_hmap = hmap;
        m_levelDelta = new float[Heightmap.Verts * Heightmap.Verts];
        m_modifiedHeight = new bool[m_levelDelta.Length];
        m_initialized = true;
    }

    private float Height(int k) { return m_hmap.m_base[k] + m_levelDelta[k]; }
    private void SetHeight(int k, float y) { m_levelDelta[k] = y - m_hmap.m_base[k]; m_modifiedHeight[k] = true; }

    // Calls act(vertex, falloff) for this map's vertices within radius of pos; falloff is 1 at pos, 0 at the edge.
    private void Each(Vector3 pos, float radius, bool square, System.Action<int, float> act)
    {
        var h = m_hmap;
        int i0 = System.Math.Max(0, (int)System.MathF.Floor((pos.x - radius - h.m_x0) / Heightmap.Scale)), i1 = System.Math.Min(Heightmap.Cells, (int)System.MathF.Ceiling((pos.x + radius - h.m_x0) / Heightmap.Scale));
        int j0 = System.Math.Max(0, (int)System.MathF.Floor((pos.z - radius - h.m_z0) / Heightmap.Scale)), j1 = System.Math.Min(Heightmap.Cells, (int)System.MathF.Ceiling((pos.z + radius - h.m_z0) / Heightmap.Scale));
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                float dx = h.m_x0 + i * Heightmap.Scale - pos.x, dz = h.m_z0 + j * Heightmap.Scale - pos.z;
                float d = square ? System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dz)) : System.MathF.Sqrt(dx * dx + dz * dz);
                if (d <= radius) act(j * Heightmap.Verts + i, radius > 0f ? 1f - d / radius : 1f);
            }
    }

    // Level, raise, smooth, then paint this heightmap's vertices in reach; Regenerate shows the result.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 origin, TerrainOp.Settings modifier)
    {
        if (modifier == null || !m_initialized) return;
        var s = modifier;
        if (s.m_level) Each(pos, s.m_levelRadius, s.m_square, (k, t) => SetHeight(k, pos.y + s.m_levelOffset));
        if (s.m_raise) Each(pos, s.m_raiseRadius, s.m_square, (k, t) => SetHeight(k, Height(k) + s.m_raiseDelta * System.MathF.Pow(t, s.m_raisePower)));
        if (s.m_smooth)
        {
            float sum = 0f; int n = 0;
            Each(pos, s.m_smoothRadius, s.m_square, (k, t) => { sum += Height(k); n++; });
            if (n > 0) { float avg = sum / n; Each(pos, s.m_smoothRadius, s.m_square, (k, t) => SetHeight(k, Height(k) + (avg - Height(k)) * System.MathF.Pow(t, s.m_smoothPower))); }
        }
        if (s.m_paintCleared)
        {
            if (m_paintMask == null) m_paintMask = new Color[m_levelDelta.Length];
            var color = TerrainOp.PaintColor(s.m_paintType);
            Each(pos, s.m_paintRadius, s.m_square, (k, t) => m_paintMask[k] = color);
        }
    }
}

public class TerrainOp : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved }

    [System.Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
        public PaintType m_paintType;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = System.Math.Max(r, m_levelRadius);
            if (m_raise) r = System.Math.Max(r, m_raiseRadius);
            if (m_smooth) r = System.Math.Max(r, m_smoothRadius);
            if (m_paintCleared) r = System.Math.Max(r, m_paintRadius);
            return r;
        }

        // A request names its op by the stable hash of the op prefab's name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg, GameObject prefab) { pkg.Write(Utils.GetPrefabName(prefab.name).GetStableHashCode()); }

        // The registered op's own Settings object, or null when the hash names no terrain op.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            int hash = pkg.ReadInt();
            return ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(hash, out var op) ? op.m_settings : null;
        }
    }

    public Settings m_settings = new Settings();

    internal static Color PaintColor(PaintType type)
    {
        switch (type)
        {
            case PaintType.Dirt: return new Color(1f, 0f, 0f, 1f);
            case PaintType.Cultivate: return new Color(0f, 1f, 0f, 1f);
            case PaintType.Paved: return new Color(0f, 0f, 1f, 1f);
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        var pkg = new ZPackage();
        m_settings.Serialize(pkg, gameObject);
        pkg.SetPos(0);
        var settings = Settings.Deserialize(pkg);
        if (settings == null) { Object.Destroy(gameObject); return; }
        var pos = transform.position;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(pos, settings.GetRadius(), maps);
        foreach (var h in maps) { h.GetAndCreateTerrainCompiler().DoOperation(pos, pos, settings); h.Regenerate(); }
        Object.Destroy(gameObject);
    }
}
