// Stand-in for the upstream tunneling plugin: the voxel model (16 m columns), its queries, digging, saving and undo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimTunneling
{
    public static class VoxelWorld
    {
        public const float ColumnSize = 16f, Grid = 0.5f;
        public static bool SquareDig, DigStraight;
        public static Dictionary<Vector2Int, VoxelColumnSync> s_syncs = new Dictionary<Vector2Int, VoxelColumnSync>();

        // The model: every applied op in order, carves indexed by the columns their bounding square touches,
        // per-vertex offsets of the base surface from the ground, and the ground of the columns that hold a record.
        static readonly List<VoxelOp> s_applied = new List<VoxelOp>();
        static readonly HashSet<VoxelOp> s_appliedSet = new HashSet<VoxelOp>();
        static readonly Dictionary<Vector2Int, List<VoxelOp>> s_carves = new Dictionary<Vector2Int, List<VoxelOp>>();
        static readonly Dictionary<(int, int), float> s_deltas = new Dictionary<(int, int), float>();
        static readonly Dictionary<(int, int), float> s_bases = new Dictionary<(int, int), float>();
        static readonly List<VoxelOp> NoCarves = new List<VoxelOp>();
        static readonly List<VoxelColumnSync> s_queue = new List<VoxelColumnSync>();
        static readonly HashSet<VoxelColumnSync> s_batched = new HashSet<VoxelColumnSync>();
        static int s_batchDepth;
        static readonly List<UndoEntry> s_undo = new List<UndoEntry>();
        const int UndoLimit = 100;

        sealed class UndoEntry { public List<VoxelOp> Ops; public List<Vector2Int> Columns; public string Label; }

        public static int QueuedRebuilds => s_queue.Count;
        static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        // A new session: forget the model, queues and undo; replay the records of syncs that are still alive.
        internal static void Reset()
        {
            s_applied.Clear(); s_appliedSet.Clear(); s_carves.Clear(); s_deltas.Clear(); s_bases.Clear();
            s_queue.Clear(); s_batched.Clear(); s_batchDepth = 0; s_undo.Clear();
            SquareDig = DigStraight = false;
            foreach (var key in s_syncs.Keys.ToList())
            {
                var s = s_syncs[key];
                if (s == null) { s_syncs.Remove(key); continue; }
                if (s.OpCount > 0) TakeBase(key);
                foreach (var op in s.Ops) ApplySaved(op, key);
            }
        }

        public static Vector2Int ColumnOf(float x, float z) => new Vector2Int((int)Math.Floor(x / ColumnSize), (int)Math.Floor(z / ColumnSize));

        public static float SeedHeight(float x, float z) => WorldGenerator.GetHeight(x, z);

        public static float SeedHeight(Heightmap h, float x, float z) => h.GetHeight(x, z);

        // The ground under a vertex: the terrain heightmap as it stands (the generated height beyond every
        // heightmap), or, in a column that holds a record, the heightmap as it stood when it got its first one.
        static float Ground(int i, int j) => s_bases.TryGetValue((i, j), out float b) ? b : HeightmapAt(i, j);

        static float HeightmapAt(int i, int j)
        {
            var h = Heightmap.FindHeightmap(new Vector3(i * Grid, 0f, j * Grid));
            return h != null ? h.GetHeight(i * Grid, j * Grid) : WorldGenerator.GetHeight(i * Grid, j * Grid);
        }

        static IEnumerable<(int i, int j)> VerticesOf(Vector2Int column)
        {
            int n = (int)(ColumnSize / Grid);
            for (int i = column.x * n; i < (column.x + 1) * n; i++)
                for (int j = column.y * n; j < (column.y + 1) * n; j++) yield return (i, j);
        }

        // A column's first record: its ground is taken from the heightmap now; from then on only voxel ops move it.
        internal static void TakeBase(Vector2Int column) { foreach (var v in VerticesOf(column)) s_bases[v] = HeightmapAt(v.i, v.j); }

        static void ReleaseBase(Vector2Int column) { foreach (var v in VerticesOf(column)) s_bases.Remove(v); }

        static float Vertex(int i, int j)
        {
            float h = Ground(i, j);
            return s_deltas.TryGetValue((i, j), out float d) ? h + d : h;
        }

        static void SetVertex(int i, int j, float height) => s_deltas[(i, j)] = height - Ground(i, j);

        // The base surface (ground plus terrain-sized edits), bilinear between 0.5 m vertices.
        public static float BaseTop(float x, float z)
        {
            double fx = x / Grid, fz = z / Grid;
            int i = (int)Math.Floor(fx), j = (int)Math.Floor(fz);
            float u = (float)(fx - i), v = (float)(fz - j);
            float a = Vertex(i, j), b = u > 0f ? Vertex(i + 1, j) : a;
            if (v <= 0f) return a + (b - a) * u;
            float c = Vertex(i, j + 1), d = u > 0f ? Vertex(i + 1, j + 1) : c;
            return (a + (b - a) * u) * (1f - v) + (c + (d - c) * u) * v;
        }

        static List<VoxelOp> CarvesAt(float x, float z) => s_carves.TryGetValue(ColumnOf(x, z), out var list) ? list : NoCarves;

        static IEnumerable<Vector2Int> ColumnsUnder(Vector3 c, float r)
        {
            var lo = ColumnOf(c.x - r, c.z - r); var hi = ColumnOf(c.x + r, c.z + r);
            for (int x = lo.x; x <= hi.x; x++) for (int z = lo.y; z <= hi.y; z++) yield return new Vector2Int(x, z);
        }

        public static float SampleDensity(Vector3 p)
        {
            float d = BaseTop(p.x, p.z) - p.y;
            foreach (var c in CarvesAt(p.x, p.z)) d = Math.Min(d, c.Distance(p));
            return d;
        }

        public static bool IsDugSpace(Vector3 p)
        {
            if (p.y >= BaseTop(p.x, p.z)) return false;
            foreach (var c in CarvesAt(p.x, p.z)) if (c.Contains(p)) return true;
            return false;
        }

        // Highest solid surface at (x, z): the base surface, dropped through every carve that holds it.
        internal static float TopAt(float x, float z)
        {
            float y = BaseTop(x, z);
            var carves = CarvesAt(x, z);
            for (bool moved = true; moved;)
            {
                moved = false;
                foreach (var c in carves)
                    if (c.Contains(new Vector3(x, y, z)) && c.SpanAt(x, z, out float bottom, out _) && bottom < y) { y = bottom; moved = true; }
            }
            return y;
        }

        public static bool TryTopSurface(Vector3 point, out Vector3 top, out Vector3 normal)
        {
            float y = TopAt(point.x, point.z);
            top = new Vector3(point.x, y, point.z);
            const float e = 0.25f;
            var n = new Vector3(TopAt(point.x - e, point.z) - TopAt(point.x + e, point.z), 2f * e, TopAt(point.x, point.z - e) - TopAt(point.x, point.z + e));
            normal = n.normalized;
            return !float.IsNaN(y) && !float.IsInfinity(y);
        }

        public static VoxelColumnSync PrimarySync(Vector2Int column)
        {
            if (!s_syncs.TryGetValue(column, out var s)) return null;
            if (s == null) { s_syncs.Remove(column); return null; }
            return s;
        }

        public static bool IsVoxelColumnAt(float x, float z)
        {
            var s = PrimarySync(ColumnOf(x, z));
            return s != null && s.OpCount > 0;
        }

        public static bool HasSavedTunnel(Vector3 p) => IsVoxelColumnAt(p.x, p.z);

        public static VoxelColumnSync GetOrCreateSync(Vector2Int column)
        {
            var s = PrimarySync(column);
            if (s != null) return s;
            var go = new GameObject("VoxelColumn");
            go.layer = LayerMask.NameToLayer("terrain");
            go.transform.position = new Vector3(column.x * ColumnSize, 0f, column.y * ColumnSize);
            go.AddComponent<ZNetView>();
            s = go.AddComponent<VoxelColumnSync>();
            s.Column = column;
            go.AddComponent<VoxelChunk>();
            var hf = go.AddComponent<HeightFieldCollider>();
            hf.Min = new Vector2(column.x * ColumnSize, column.y * ColumnSize);
            hf.Max = new Vector2((column.x + 1) * ColumnSize, (column.y + 1) * ColumnSize);
            hf.Height = s.HeightAt;
            s_syncs[column] = s;
            return s;
        }

        // Replays an op into the model without saving it (an op already applied is skipped).
        public static void ApplySaved(VoxelOp op, Vector2Int column)
        {
            if (op == null) throw new ArgumentNullException(nameof(op));
            if (!s_appliedSet.Add(op)) return;
            s_applied.Add(op);
            if (op.IsCarve) { foreach (var c in ColumnsUnder(op.Center, op.Radius)) { if (!s_carves.TryGetValue(c, out var l)) s_carves[c] = l = new List<VoxelOp>(); l.Add(op); } }
            else ApplyTerrain(op);
        }

        // fn(i, j, falloff) for the vertices within r of p (falloff 1 at p, 0 at the edge); under 0.5 m, the nearest vertex.
        static void ForVertices(Vector3 p, float r, bool square, Action<int, int, float> fn)
        {
            if (r < Grid) { fn((int)Math.Round(p.x / Grid), (int)Math.Round(p.z / Grid), 1f); return; }
            for (int i = (int)Math.Ceiling((p.x - r) / Grid); i * Grid <= p.x + r; i++)
                for (int j = (int)Math.Ceiling((p.z - r) / Grid); j * Grid <= p.z + r; j++)
                {
                    float dx = i * Grid - p.x, dz = j * Grid - p.z;
                    float d = square ? Math.Max(Math.Abs(dx), Math.Abs(dz)) : (float)Math.Sqrt(dx * dx + dz * dz);
                    if (d <= r) fn(i, j, 1f - d / r);
                }
        }

        // As the native op: level sets the op's height (+ offset); raise moves toward height + delta * falloff^power,
        // never past it (so a record replays to the same surface); smooth pulls toward the local average.
        // Paint only travels in the record.
        static void ApplyTerrain(VoxelOp op)
        {
            var s = op.Settings; var p = op.Center;
            if (s.m_level) ForVertices(p, s.m_levelRadius, s.m_square, (i, j, t) => SetVertex(i, j, p.y + s.m_levelOffset));
            if (s.m_raise)
                ForVertices(p, s.m_raiseRadius, s.m_square, (i, j, t) =>
                {
                    float h = Vertex(i, j), target = p.y + s.m_raiseDelta * (float)Math.Pow(t, s.m_raisePower);
                    SetVertex(i, j, s.m_raiseDelta < 0f ? Math.Min(h, target) : Math.Max(h, target));
                });
            if (s.m_smooth)
            {
                var cells = new List<(int i, int j, float t)>();
                ForVertices(p, s.m_smoothRadius, s.m_square, (i, j, t) => cells.Add((i, j, t)));
                if (cells.Count == 0) return;
                float avg = cells.Average(c => Vertex(c.i, c.j));
                foreach (var c in cells) { float h = Vertex(c.i, c.j); SetVertex(c.i, c.j, h + (avg - h) * (float)Math.Pow(c.t, s.m_smoothPower)); }
            }
        }

        public static void BeginBatch() => s_batchDepth++;

        public static void EndBatchQueued()
        {
            if (s_batchDepth == 0 || --s_batchDepth > 0) return;
            foreach (var s in s_batched) if (s != null && !s_queue.Contains(s)) s_queue.Add(s);
            s_batched.Clear();
        }

        internal static void QueueRebuild(VoxelColumnSync s)
        {
            if (s_batchDepth > 0) s_batched.Add(s);
            else if (!s_queue.Contains(s)) s_queue.Add(s);
        }

        internal static bool IsQueued(VoxelColumnSync s) => s_queue.Contains(s);
        internal static bool IsBatched(VoxelColumnSync s) => s_batched.Contains(s);

        internal static void Forget(VoxelColumnSync s)
        {
            s_queue.Remove(s); s_batched.Remove(s);
            if (s_syncs.TryGetValue(s.Column, out var cur) && ReferenceEquals(cur, s)) { s_syncs.Remove(s.Column); ReleaseBase(s.Column); }
        }

        // The collider reads the live model, so building a column only clears its queued flag.
        internal static int BuildQueued()
        {
            int n = s_queue.Count;
            s_queue.Clear();
            return n;
        }

        // Applies the op if it removes solid; names the columns (only `only`, when given) where it did.
        public static bool Carve(VoxelOp op, HashSet<Vector2Int> changed, Vector2Int? only)
        {
            if (op == null) throw new ArgumentNullException(nameof(op));
            if (!op.IsCarve)
            {
                var col = ColumnOf(op.Center.x, op.Center.z);
                if (only.HasValue && only.Value != col) return false;
                ApplySaved(op, col); changed?.Add(col); return true;
            }
            var hit = new HashSet<Vector2Int>();
            float r = op.Radius, step = Math.Clamp(r / 4f, 0.1f, 0.5f);
            int n = (int)Math.Floor(r / step);
            for (int a = -n; a <= n; a++)
                for (int b = -n; b <= n; b++)
                {
                    float x = op.Center.x + a * step, z = op.Center.z + b * step;
                    var col = ColumnOf(x, z);
                    if (hit.Contains(col) || (only.HasValue && only.Value != col)) continue;
                    // The lowest point of the carve over (x, z) first: a thin cap lies between the lattice points.
                    if (op.SpanAt(x, z, out float low, out _) && SampleDensity(new Vector3(x, low + 0.001f, z)) > 0f) { hit.Add(col); continue; }
                    for (int c = -n; c <= n; c++)
                    {
                        var p = new Vector3(x, op.Center.y + c * step, z);
                        if (op.Contains(p) && SampleDensity(p) > 0f) { hit.Add(col); break; }
                    }
                }
            if (hit.Count == 0) return false;
            ApplySaved(op, ColumnOf(op.Center.x, op.Center.z));
            if (changed != null) foreach (var c in hit) changed.Add(c);
            return true;
        }

        public static void SaveOpIn(Vector2Int column, VoxelOp op) => GetOrCreateSync(column).SendOps(new List<VoxelOp> { op });

        public static void RecordUndoMany(Player player, List<VoxelOp> ops, IEnumerable<Vector2Int> columns, string label)
        {
            if (ops == null || ops.Count == 0) return;
            s_undo.Add(new UndoEntry { Ops = new List<VoxelOp>(ops), Columns = columns?.Distinct().ToList() ?? new List<Vector2Int>(), Label = label ?? "edit" });
            if (s_undo.Count > UndoLimit) s_undo.RemoveAt(0);
        }

        // Takes the last entry's ops out of the model and out of its columns' records; an emptied column
        // goes back to natural ground.
        internal static string UndoLast()
        {
            if (s_undo.Count == 0) return null;
            var e = s_undo[s_undo.Count - 1];
            s_undo.RemoveAt(s_undo.Count - 1);
            foreach (var op in e.Ops)
            {
                if (!s_appliedSet.Remove(op)) continue;
                s_applied.Remove(op);
                if (op.IsCarve) foreach (var l in s_carves.Values) l.Remove(op);
            }
            if (e.Ops.Any(o => !o.IsCarve)) { s_deltas.Clear(); foreach (var op in s_applied) if (!op.IsCarve) ApplyTerrain(op); }
            foreach (var c in e.Columns)
            {
                var s = PrimarySync(c);
                if (s == null) continue;
                s.RemoveOps(e.Ops);
                if (s.OpCount > 0) continue;
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(s.gameObject); else UnityEngine.Object.Destroy(s.gameObject);
            }
            return e.Label;
        }

        // Natural water below sea level, or dug space whose connected carves open to it.
        public static bool TryGetFloodLevel(Vector3 point, out float level)
        {
            level = WaterLevel;
            if (point.y >= level) return false;
            if (point.y >= BaseTop(point.x, point.z)) return true;
            var open = new List<VoxelOp>();
            foreach (var c in CarvesAt(point.x, point.z)) if (c.Contains(point)) open.Add(c);
            if (open.Count == 0) return false;
            var seen = new HashSet<VoxelOp>(open);
            for (int k = 0; k < open.Count && k < 4096; k++)
            {
                var c = open[k];
                if (OpensToWater(c, level)) return true;
                foreach (var col in ColumnsUnder(c.Center, c.Radius))
                    if (s_carves.TryGetValue(col, out var list))
                        foreach (var o in list) if (!seen.Contains(o) && c.Touches(o)) { seen.Add(o); open.Add(o); }
            }
            return false;
        }

        static bool OpensToWater(VoxelOp c, float level)
        {
            float r = c.Radius;
            for (float x = c.Center.x - r; x <= c.Center.x + r; x += Grid)
                for (float z = c.Center.z - r; z <= c.Center.z + r; z += Grid)
                {
                    if (!c.SpanAt(x, z, out float bottom, out float top)) continue;
                    float ground = BaseTop(x, z);
                    if (ground < level && Math.Max(bottom, ground) < Math.Min(top, level)) return true;
                }
            return false;
        }

        public static VoxelOp ShapedDig(Character attacker, Vector3 point, Vector3 dir, float size)
        {
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            var op = VoxelOp.MakeCarve(point + d * (size * 0.5f), size);
            op.Square = SquareDig;
            if (attacker is Player p) op.Author = p.GetPlayerID();
            return op;
        }

        // The dig's size follows the tool's own terrain op (its raise radius), 0.5 to 2 m; 1 m without one.
        static float DigSize(TerrainOp op) => op != null && op.m_settings != null && op.m_settings.m_raiseRadius > 0f ? Math.Clamp(op.m_settings.m_raiseRadius, 0.5f, 2f) : 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Dig(Character attacker, Vector3 point, Vector3 swingDir, TerrainOp op, ItemDrop.ItemData weapon)
        {
            var dir = DigStraight ? new Vector3(swingDir.x, 0f, swingDir.z) : swingDir;
            VoxelOp shaped = ShapedDig(attacker, point, dir, DigSize(op));
            if (shaped == null) return;
            if (shaped.Author == 0 && attacker is Player p) shaped.Author = p.GetPlayerID();
            var changed = new HashSet<Vector2Int>();
            if (!Carve(shaped, changed, null)) return;
            foreach (var c in changed) SaveOpIn(c, shaped);
            RecordUndoMany(attacker as Player, new List<VoxelOp> { shaped }, changed, "dig");
        }

        // A terrain op inside a voxel column becomes one terrain-sized record there (true: taken from the heightmap).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool OnTerrainOp(TerrainOp op)
        {
            if (op == null || op.m_settings == null) return false;
            var pos = op.transform.position;
            if (!IsVoxelColumnAt(pos.x, pos.z)) return false;
            var col = ColumnOf(pos.x, pos.z);
            var f = op.transform.forward;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
            var v = VoxelOp.MakeTerrainSized(Utils.GetPrefabName(op.gameObject.name).GetStableHashCode(), pos, yaw, op.m_settings);
            var player = Player.m_localPlayer;
            if (player != null) v.Author = player.GetPlayerID();
            ApplySaved(v, col);
            SaveOpIn(col, v);
            RecordUndoMany(player, new List<VoxelOp> { v }, new[] { col }, "terrain");
            return true;
        }
    }
}
