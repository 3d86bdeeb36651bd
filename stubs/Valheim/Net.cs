// Stand-in for the game's network layer (ZNetScene, ZNetView, ZDO, ZDOID, ZDOVars, ZPackage):
// written from how the mod calls it. There is one player and no network: every view is valid and
// owned here, a ZDO keeps its values in memory, and a ZPackage is a plain byte buffer in base64.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same on every run and every machine (string.GetHashCode is not).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

[Serializable]
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID;
    public uint ID;

    public ZDOID(long user, uint id)
    {
        UserID = user;
        ID = id;
    }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}

public class ZDO
{
    private static uint s_next;

    /// <summary>
    /// UserID is 1 for every ZDO in this stub, where the game fills it with the session ID of the
    /// peer that made the ZDO; ID counts up once for each ZDO made in the process.
    /// </summary>
    public readonly ZDOID m_uid = new ZDOID(1, ++s_next);
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
}

public static class ZDOVars
{
    public static readonly int s_escape = "escape".GetStableHashCode();
    public static readonly int s_bait = "bait".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private static readonly List<ZNetView> s_views = new List<ZNetView>();

    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        s_views.Add(this);
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
        m_zdo = null;
    }

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }

    public void Destroy() { UnityEngine.Object.Destroy(gameObject); }

    internal static ZNetView Find(ZDOID id) { return s_views.FirstOrDefault(v => v != null && v.m_zdo != null && v.m_zdo.m_uid == id); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = ZNetView.Find(id);
        return v != null ? v.gameObject : null;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
}
