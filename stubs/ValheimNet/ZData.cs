// Stand-in for Valheim's network data (plain stand-in, no sockets): ZPackage, ZDOID, ZDO, ZDOMan, ZDOVars, ZNetPeer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    internal readonly List<string> m_shown = new List<string>();
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Write(int data) { m_writer.Write(data); m_shown.Add("i:" + data); }
    public void Write(long data) { m_writer.Write(data); m_shown.Add("l:" + data); }
    public void Write(float data) { m_writer.Write(data); m_shown.Add("f:" + data.ToString(CultureInfo.InvariantCulture)); }
    public void Write(bool data) { m_writer.Write(data); m_shown.Add(data ? "b:true" : "b:false"); }
    public void Write(string data) { m_writer.Write(data ?? ""); m_shown.Add((data ?? "").Contains(' ') ? "\"s:" + data + "\"" : "s:" + data); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); m_shown.Add("(" + pkg + ")"); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZPackage ReadPackage() { int n = m_reader.ReadInt32(); if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException(); return new ZPackage(m_reader.ReadBytes(n)); }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public override string ToString() { return m_shown.Count == 0 ? "ZPackage(" + Size() + " bytes)" : "p: " + string.Join(" ", m_shown); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    readonly long m_userID; readonly uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public bool Equals(ZDOID other) { return m_userID == other.m_userID && m_id == other.m_id; }
    public override bool Equals(object obj) { return obj is ZDOID && Equals((ZDOID)obj); }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ m_id.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return m_userID + ":" + m_id; }
}

public class ZDO
{
    public ZDOID m_uid;
    readonly long m_owner;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDO(ZDOID id, long owner) { m_uid = id; m_owner = owner; }
    // Stable string hash (deterministic across runs), as the game keys ZDO values by hash.
    public static int Hash(string name)
    {
        unchecked { int h = 5381; foreach (char c in name) h = h * 33 ^ c; return h; }
    }
    public long GetOwner() { return m_owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(string name, int value) { Set(Hash(name), value); }
    public void Set(string name, long value) { Set(Hash(name), value); }
    public void Set(string name, float value) { Set(Hash(name), value); }
    public void Set(string name, bool value) { Set(Hash(name), value); }
    public void Set(string name, string value) { Set(Hash(name), value); }
    T Get<T>(int hash, T fallback) { object v; return m_values.TryGetValue(hash, out v) && v is T ? (T)v : fallback; }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(Hash(name), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(Hash(name), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(Hash(name), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(Hash(name), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(Hash(name), defaultValue); }
}

public static class ZDOVars
{
    public static readonly int s_inBed = ZDO.Hash("inBed");
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;
    /// <summary>
    /// The session id is always StandInNetwork.LocalUid in this stub, where the game's ZDOMan makes
    /// a new id for each session.
    /// </summary>
    public static long GetSessionID() { return StandInNetwork.LocalUid; }
    public long GetMyID() { return StandInNetwork.LocalUid; }
    public ZDO CreateNewZDO(long owner)
    {
        ZDO zdo = new ZDO(new ZDOID(owner, m_nextUid++), owner);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { ZDO zdo; return id != ZDOID.None && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null; }
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    public ZNetPeer(long uid, string name, bool server) { m_uid = uid; m_playerName = name; m_server = server; }
}
