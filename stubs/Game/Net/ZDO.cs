// Stand-in for the game's ZDO (networked object data), ZDOMan (the world's object store), ChunkSaveMapping and ZoneSystem sector math, for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = new Quaternion(0f, 0f, 0f, 1f);
    private ZoneSystem.SectorIndex m_sector;
    private Dictionary<int, object> m_data = new Dictionary<int, object>();
    internal bool m_valid = true;
    public uint DataRevision;
    public bool Persistent { get; set; } = true;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; m_sector = ZoneSystem.SectorOf(position); }

    public ZDO Clone()
    {
        var c = (ZDO)MemberwiseClone();
        c.m_data = new Dictionary<int, object>(m_data);
        return c;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        DataRevision++;
        ZoneSystem.SectorIndex s = ZoneSystem.SectorOf(pos);
        if (s.Sector == m_sector.Sector) return;
        ZoneSystem.SectorIndex old = m_sector;
        m_sector = s;
        ZDOMan.instance?.SectorChanged(this, old);
    }
    public ZoneSystem.SectorIndex GetSectorIndex() => m_sector;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; DataRevision++; } }

    private T Get<T>(int hash, T def) => m_data.TryGetValue(hash, out object o) && o is T v ? v : def;
    private void Put(int hash, object v) { m_data.TryGetValue(hash, out object o); if (Equals(o, v)) return; m_data[hash] = v; DataRevision++; }

    public void Set(int hash, string v) => Put(hash, v ?? "");
    public void Set(int hash, int v) => Put(hash, v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(int hash, float v) => Put(hash, v);
    public void Set(int hash, bool v) => Put(hash, v ? 1 : 0);
    public void Set(int hash, Vector3 v) => Put(hash, v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);

    public string GetString(int hash, string def = "") => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0;
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public long GetLong(string name, long def = 0L) => GetLong(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = NewSessionID();

    private class SaveData { public int m_numFiles; public int m_dirtyFiles; }

    /// <summary>
    /// Objects here live only in this in-memory store. The game's ZDOMan also exchanges ZDO data
    /// with connected peers. Nothing in this stub sends or receives object data.
    /// </summary>
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_SectorCount];
    private ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    private SaveData m_saveData;
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    private static long NewSessionID() { var r = new System.Random(); long v; do v = ((long)r.Next() << 31) ^ r.Next(); while (v == 0L); return v; }
    public static long GetSessionID() => s_sessionID;

    public int NrOfObjects() => m_objectsByID.Count;
    public ChunkSaveMapping GetChunkSaveMapping() => m_chunkSaveMapping;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSectorIndex());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    // only the owner may destroy an object
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        // Removal stays on this machine. In the game, the destroyed id is also queued and sent to
        // the other peers so that they drop the object too.
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        RemoveFromSector(zdo, zdo.GetSectorIndex());
        zdo.m_valid = false;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (go != null) { ZNetScene.instance.RemoveInstance(zdo); UnityEngine.Object.Destroy(go); }
    }

    internal void SectorChanged(ZDO zdo, ZoneSystem.SectorIndex old)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, old);
        AddToSector(zdo, zdo.GetSectorIndex());
    }

    private void AddToSector(ZDO zdo, ZoneSystem.SectorIndex s)
    {
        if (s.Sector >= (uint)m_objectsBySector.Length) return;
        (m_objectsBySector[s.Sector] ??= new List<ZDO>()).Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex s)
    {
        if (s.Sector < (uint)m_objectsBySector.Length) m_objectsBySector[s.Sector]?.Remove(zdo);
    }

    // the save pass: copies of the persistent objects grouped into the chunk files they are written to
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> GetSaveClonePerChunk()
    {
        var byChunk = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent || zdo.GetSectorIndex().Sector >= (uint)m_objectsBySector.Length) continue;
            ZoneSystem.ChunkIndex ci = ZoneSystem.ChunkIndexFromIndexAndSize(ZoneSystem.GetZonesChunk(zdo.GetSectorIndex()), 0);
            if (!byChunk.TryGetValue(ci, out var list)) byChunk[ci] = list = new List<ZDO>();
            list.Add(zdo.Clone());
        }
        var result = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        foreach (var kv in byChunk) result.Add(Tuple.Create(kv.Key, kv.Value));
        m_saveData = new SaveData { m_numFiles = result.Count, m_dirtyFiles = result.Count };
        return result;
    }

    // a world save: takes the save clone and records each written chunk file (and its object count) in the mapping
    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> Save()
    {
        var chunks = GetSaveClonePerChunk();
        foreach (var c in chunks) m_chunkSaveMapping.Set(c.Item1, c.Item2.Count);
        return chunks;
    }
}

// which chunk files of the world save exist on disk and how many objects each holds
public class ChunkSaveMapping
{
    public class ChunkInfo { public int m_numZDOs; }
    private readonly Dictionary<ZoneSystem.ChunkIndex, ChunkInfo> m_chunks = new Dictionary<ZoneSystem.ChunkIndex, ChunkInfo>();

    public ChunkInfo Get(ZoneSystem.ChunkIndex ci) => m_chunks.TryGetValue(ci, out ChunkInfo i) ? i : null;
    public void Set(ZoneSystem.ChunkIndex ci, int numZDOs) { if (!m_chunks.TryGetValue(ci, out ChunkInfo i)) m_chunks[ci] = i = new ChunkInfo(); i.m_numZDOs = numZDOs; }
    public int Count => m_chunks.Count;
}

// the world is a grid of 64 m zones (512 x 512 of them, centred on the origin); a zone's sector
// index is its slot in that grid; save chunks of size s cover (8 << s) x (8 << s) zones
public class ZoneSystem
{
    public const int c_ZoneSize = 64;
    public const int c_WorldZones = 512;
    public const int c_SectorCount = c_WorldZones * c_WorldZones;
    private const int c_Half = c_WorldZones / 2;

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public static readonly SectorIndex Invalid = new SectorIndex(uint.MaxValue);
        public uint Sector;
        public SectorIndex(uint sector) { Sector = sector; }
        public bool Equals(SectorIndex o) => Sector == o.Sector;
        public override bool Equals(object o) => o is SectorIndex s && Equals(s);
        public override int GetHashCode() => (int)Sector;
        public override string ToString() => Sector.ToString();
    }

    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public int m_x, m_y;
        public byte m_chunkSize;
        public ChunkIndex(int x, int y, byte size) { m_x = x; m_y = y; m_chunkSize = size; }
        public bool Equals(ChunkIndex o) => m_x == o.m_x && m_y == o.m_y && m_chunkSize == o.m_chunkSize;
        public override bool Equals(object o) => o is ChunkIndex c && Equals(c);
        public override int GetHashCode() => (m_x * 73856093) ^ (m_y * 19349663) ^ m_chunkSize;
        public override string ToString() => "chunk " + m_x + "," + m_y + " size " + m_chunkSize;
    }

    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i((int)Math.Floor((p.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((p.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
    public static SectorIndex SectorOf(Vector3 p) { Vector2i z = GetZone(p); return SectorToIndex(z.x, z.y); }

    public static SectorIndex SectorToIndex(int x, int y) =>
        x < -c_Half || x >= c_Half || y < -c_Half || y >= c_Half ? SectorIndex.Invalid : new SectorIndex((uint)((y + c_Half) * c_WorldZones + x + c_Half));
    public static Vector2i IndexToSector(SectorIndex i) => new Vector2i((int)(i.Sector % c_WorldZones) - c_Half, (int)(i.Sector / c_WorldZones) - c_Half);

    // the size-0 chunk holding the sector's zone
    public static Vector2i GetZonesChunk(SectorIndex i) { Vector2i z = IndexToSector(i); return new Vector2i(z.x >> 3, z.y >> 3); }
    public static ChunkIndex ChunkIndexFromIndexAndSize(Vector2i chunk0, byte size) => new ChunkIndex(chunk0.x >> size, chunk0.y >> size, size);
    // first zone (x, z) the chunk covers
    public static (int, int) GetZoneFromChunk(ChunkIndex ci) { int span = 8 << ci.m_chunkSize; return (ci.m_x * span, ci.m_y * span); }
}
