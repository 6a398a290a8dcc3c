// Stand-in for the game: networking (ZNet, ZNetScene, ZNetView, ZDO, ZDOID, ZDOMan, ZPackage) and small utilities.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: deterministic across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    // "Beech1(Clone)" and "Beech1 (3)" both name the prefab "Beech1".
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public class ZPackage
{
    private readonly System.IO.MemoryStream m_stream = new System.IO.MemoryStream();
    /// <summary>
    /// Holds only ints, packed with BitConverter into a MemoryStream, while the game's ZPackage
    /// writes and reads many value types.
    /// </summary>
    public void Write(int value) { m_stream.Write(System.BitConverter.GetBytes(value), 0, 4); }
    public int ReadInt()
    {
        var b = new byte[4];
        if (m_stream.Read(b, 0, 4) != 4) throw new System.IO.EndOfStreamException("ZPackage: no int at " + (m_stream.Position));
        return System.BitConverter.ToInt32(b, 0);
    }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_stream.Position = pos; }
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID * 397; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public int GetPrefab() { return m_prefab; }
    public bool IsOwner() { return ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID; }
    public bool IsValid() { return m_valid; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // Tombstones of destroyed objects: id -> frame of removal.
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefab, m_owner = m_sessionID };
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out var z) ? z : null; }
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        m_deadZDOs[zdo.m_uid] = Time.frameCount;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    // A networked object gets its record when it first becomes active (templates stay without one).
    private void Awake()
    {
        if (!gameObject.activeInHierarchy || m_zdo != null || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(Utils.GetPrefabName(gameObject.name).GetStableHashCode());
    }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }
    internal void ResetZDO() { m_zdo = null; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// The game's ZNet reports the loaded world's UID; in this stub GetWorldUID returns whatever
    /// this field holds, a fixed default unless a caller sets it.
    /// </summary>
    public long m_worldUID = 424242001L;
    /// <summary>
    /// IsServer here is a settable flag that defaults to true, whereas the game's ZNet reports the
    /// session's actual role.
    /// </summary>
    public bool m_isServer = true;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public long GetWorldUID() { return m_worldUID; }
    public bool IsServer() { return m_isServer; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[Utils.GetPrefabName(prefab.name).GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out var p) ? p : null; }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    // The whole built world is loaded.
    public bool IsAreaReady(Vector3 point) { return Heightmap.FindHeightmap(point) != null; }
    public GameObject SpawnPrefab(string name, Vector3 position)
    {
        var prefab = GetPrefab(name);
        return prefab == null ? null : GameWorld.Spawn(prefab, position, Quaternion.identity);
    }
    // Removes the object's record (tombstoned in ZDOMan.m_deadZDOs) and the object.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) { var zdo = view.GetZDO(); view.ResetZDO(); ZDOMan.instance?.DestroyZDO(zdo); }
        Object.Destroy(go);
    }
}
