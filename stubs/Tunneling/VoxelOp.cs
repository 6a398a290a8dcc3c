// Stand-in for the upstream tunneling plugin: one voxel operation (a carve, or a terrain-sized record) and its bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimTunneling
{
    public enum VoxelOpKind : byte { Carve = 1, TerrainSized = 2 }

    public sealed class VoxelOp
    {
        public VoxelOpKind Kind;
        public Vector3 Center;
        public float Radius;
        public bool Square;
        public long Author;
        public int PrefabHash;
        public float Rotation;
        public TerrainOp.Settings Settings;

        // Settings travel as their plain value fields, in name order.
        static readonly FieldInfo[] SettingFields = typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.FieldType == typeof(float) || f.FieldType == typeof(bool) || f.FieldType == typeof(int) || f.FieldType.IsEnum)
            .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();

        public static VoxelOp MakeCarve(Vector3 center, float radius)
        {
            return new VoxelOp { Kind = VoxelOpKind.Carve, Center = center, Radius = radius };
        }

        public static VoxelOp MakeTerrainSized(int prefabHash, Vector3 position, float rotation, TerrainOp.Settings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var copy = new TerrainOp.Settings();
            foreach (var f in typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(copy, f.GetValue(settings));
            return new VoxelOp { Kind = VoxelOpKind.TerrainSized, PrefabHash = prefabHash, Center = position, Rotation = rotation, Settings = copy, Radius = copy.GetRadius(), Square = copy.m_square };
        }

        public bool IsCarve => Kind == VoxelOpKind.Carve;

        public bool SameAs(VoxelOp other)
        {
            if (other == null || other.Kind != Kind || other.Author != Author || other.Square != Square || other.Radius != Radius ||
                other.Center.x != Center.x || other.Center.y != Center.y || other.Center.z != Center.z) return false;
            if (Kind == VoxelOpKind.Carve) return true;
            if (other.PrefabHash != PrefabHash || other.Rotation != Rotation) return false;
            foreach (var f in SettingFields) if (!Equals(f.GetValue(Settings), f.GetValue(other.Settings))) return false;
            return true;
        }

        // Signed distance to the carve's boundary: negative inside.
        public float Distance(Vector3 p)
        {
            float dx = p.x - Center.x, dy = p.y - Center.y, dz = p.z - Center.z;
            if (Square) return Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) - Radius;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) - Radius;
        }

        public bool Contains(Vector3 p) => Distance(p) < 0f;

        // The carve's vertical span over (x, z), if it reaches there.
        public bool SpanAt(float x, float z, out float bottom, out float top)
        {
            float dx = x - Center.x, dz = z - Center.z, half;
            if (Square) half = Math.Abs(dx) < Radius && Math.Abs(dz) < Radius ? Radius : -1f;
            else { float d2 = Radius * Radius - dx * dx - dz * dz; half = d2 > 0f ? (float)Math.Sqrt(d2) : -1f; }
            bottom = Center.y - half; top = Center.y + half;
            return half > 0f;
        }

        // Carves may touch when their bounding balls do (a cube's reaches its corners).
        public bool Touches(VoxelOp o)
        {
            float a = Square ? Radius * 1.7321f : Radius, b = o.Square ? o.Radius * 1.7321f : o.Radius;
            return (Center - o.Center).sqrMagnitude < (a + b) * (a + b);
        }

        internal void Write(BinaryWriter w)
        {
            w.Write((byte)Kind); w.Write(Center.x); w.Write(Center.y); w.Write(Center.z); w.Write(Radius); w.Write(Square); w.Write(Author);
            if (Kind != VoxelOpKind.TerrainSized) return;
            w.Write(PrefabHash); w.Write(Rotation); w.Write((byte)SettingFields.Length);
            foreach (var f in SettingFields)
            {
                object v = f.GetValue(Settings);
                if (f.FieldType == typeof(float)) w.Write((float)v);
                else if (f.FieldType == typeof(bool)) w.Write((bool)v);
                else w.Write(Convert.ToInt32(v));
            }
        }

        internal static VoxelOp Read(BinaryReader r)
        {
            var kind = (VoxelOpKind)r.ReadByte();
            if (kind != VoxelOpKind.Carve && kind != VoxelOpKind.TerrainSized) throw new InvalidDataException("unknown operation kind " + (int)kind);
            var op = new VoxelOp { Kind = kind, Center = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Radius = r.ReadSingle(), Square = r.ReadBoolean(), Author = r.ReadInt64() };
            if (float.IsNaN(op.Radius) || op.Radius < 0f) throw new InvalidDataException("bad radius");
            if (kind == VoxelOpKind.Carve) return op;
            op.PrefabHash = r.ReadInt32(); op.Rotation = r.ReadSingle();
            if (r.ReadByte() != SettingFields.Length) throw new InvalidDataException("settings layout differs");
            op.Settings = new TerrainOp.Settings();
            foreach (var f in SettingFields)
            {
                object v = f.FieldType == typeof(float) ? r.ReadSingle() : f.FieldType == typeof(bool) ? r.ReadBoolean()
                    : f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, r.ReadInt32()) : (object)r.ReadInt32();
                f.SetValue(op.Settings, v);
            }
            return op;
        }

        // Record: version, op count, ops, then a heights block (a surface snapshot; this stand-in writes it empty).
        public const int RecordVersion = 1;

        internal static byte[] WriteRecord(List<VoxelOp> ops)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(RecordVersion); w.Write(ops.Count);
                foreach (var op in ops) op.Write(w);
                w.Write(0);
            }
            return ms.ToArray();
        }

        internal static string ReadRecord(byte[] data, out List<VoxelOp> ops, out float[] heights, out int version)
        {
            ops = null; heights = null; version = 0;
            if (data == null) return "No record";
            try
            {
                using var r = new BinaryReader(new MemoryStream(data, false));
                version = r.ReadInt32();
                if (version != RecordVersion) return "Unreadable record: unsupported version " + version;
                int count = r.ReadInt32();
                if (count < 0 || count > data.Length) return "Unreadable record: bad operation count " + count;
                var list = new List<VoxelOp>(count);
                for (int i = 0; i < count; i++) list.Add(Read(r));
                int n = r.ReadInt32();
                if (n < 0 || n > data.Length / 4) return "Unreadable record: bad height count " + n;
                var h = new float[n];
                for (int i = 0; i < n; i++) h[i] = r.ReadSingle();
                if (r.BaseStream.Position != data.Length) return "Unreadable record: trailing bytes";
                ops = list; heights = h;
                return null;
            }
            catch (EndOfStreamException) { return "Unreadable record: truncated"; }
            catch (Exception e) { return "Unreadable record: " + e.Message; }
        }
    }
}
