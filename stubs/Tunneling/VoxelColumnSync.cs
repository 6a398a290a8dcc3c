// Stand-in for the upstream tunneling plugin: a column's networked record of voxel ops, and its ground (VoxelChunk).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimTunneling
{
    public sealed class VoxelColumnSync : MonoBehaviour
    {
        public static readonly int RecordKey = "Tunneling_Digs".GetStableHashCode();
        public Vector2Int Column;
        readonly List<VoxelOp> _ops = new List<VoxelOp>();
        byte[] _checked;
        string _checkedError;

        ZNetView View => GetComponent<ZNetView>();
        public int OpCount => _ops.Count;
        internal IReadOnlyList<VoxelOp> Ops => _ops;

        public bool IsValid { get { var v = View; return v != null && v.IsValid(); } }
        public bool Unreadable
        {
            get
            {
                if (!IsValid) return false;
                var bytes = View.GetZDO().GetByteArray(RecordKey, null);
                if (bytes == null) return false;
                if (!ReferenceEquals(bytes, _checked)) { _checked = bytes; _checkedError = Parse(bytes, out _, out _, out _); }
                return _checkedError != null;
            }
        }
        public bool Built => !VoxelWorld.IsQueued(this);
        public bool IsPending => VoxelWorld.IsQueued(this) || VoxelWorld.IsBatched(this);

        public void SendOps(List<VoxelOp> ops)
        {
            if (ops == null || ops.Count == 0) return;
            if (!IsValid) throw new InvalidOperationException("Tunnel record " + Column + " is not valid");
            if (_ops.Count == 0) VoxelWorld.TakeBase(Column);
            _ops.AddRange(ops);
            Write();
        }

        internal void RemoveOps(List<VoxelOp> ops)
        {
            foreach (var op in ops)
            {
                int i = _ops.FindIndex(o => ReferenceEquals(o, op));
                if (i < 0) i = _ops.FindIndex(o => o.SameAs(op));
                if (i >= 0) _ops.RemoveAt(i);
            }
            if (IsValid) Write();
        }

        void Write()
        {
            View.GetZDO().Set(RecordKey, VoxelOp.WriteRecord(_ops));
            VoxelWorld.QueueRebuild(this);
        }

        public static string Parse(byte[] data, out List<VoxelOp> ops, out float[] heights, out int version)
            => VoxelOp.ReadRecord(data, out ops, out heights, out version);

        // The column's ground: the voxel top surface while it holds ops, no surface otherwise.
        internal float HeightAt(float x, float z)
            => _ops.Count > 0 ? VoxelWorld.TopAt(x, z) : float.NaN;

        void OnDestroy() => VoxelWorld.Forget(this);
    }

    public sealed class VoxelChunk : MonoBehaviour, IDestructible
    {
        // A pickaxe hit on voxel ground digs with the attacker's tool and its terrain op.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(HitData hit)
        {
            if (hit == null || hit.m_damage.m_pickaxe <= 0f) return;
            Character attacker = hit.GetAttacker();
            ItemDrop.ItemData weapon = (attacker as Humanoid)?.GetRightItem();
            GameObject prefab = weapon?.m_shared.m_spawnOnHitTerrain;
            TerrainOp op = prefab != null ? prefab.GetComponentInChildren<TerrainOp>(true) : null;
            VoxelWorld.Dig(attacker, hit.m_point, hit.m_dir, op, weapon);
        }
    }
}
