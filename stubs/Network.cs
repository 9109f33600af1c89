// Stand-in for the host game's network layer (the game can't be had here): one client that owns
// what it creates. ZDOs are value stores keyed by the hash of a name, RPCs reach the owner's
// handler, and ZNetScene and ObjectDB find prefabs and instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID; public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>Values are kept by type as the host keeps them: a long set under a key is not read back as an int.</summary>
public class ZDO
{
    /// <summary>This client's session; a ZDO whose owner is another session belongs to a remote peer.</summary>
    public static long Session = 1;
    private static uint s_next;
    public readonly ZDOID m_uid;
    public long m_owner = Session;
    private readonly int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDO(int prefab) { m_uid = new ZDOID(Session, ++s_next); m_prefab = prefab; }
    public int GetPrefab() => m_prefab;
    public bool IsOwner() => m_owner == Session;
    public void Set<T>(int hash, T value) => m_values[hash] = value;
    public void Set<T>(string name, T value) => Set(name.GetStableHashCode(), value);
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var value) && value is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer; private readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(long value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }
    public long ReadLong() => m_reader.ReadInt64();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private void Awake() { m_zdo = new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode()); if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo.m_uid] = gameObject; }
    private void OnDestroy() { if (ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo.m_uid); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Register(string name, Action<long, ZPackage> function) => m_functions[name] = function;
    /// <summary>Sends the package to the owner's handler; with no peer here, a remote owner's call goes nowhere.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // Only parameters[0] is used, cast to a ZPackage, and the handler gets a fresh copy read
        // from its start, with this client's session as the sender. The host game instead
        // serializes every parameter and routes the call over the network to the owner.
        if (IsOwner() && m_functions.TryGetValue(method, out var function)) function(ZDO.Session, new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var go) && go ? go : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}
