// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// The id of a networked object: the peer that made it and a number of that peer's.
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0 && m_id == 0;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

// A networked object's shared record: its prefab, place and typed values by key. Every view of
// the object, its owner's and the peers', reads and writes the same record.
public partial class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_destroyed;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    // False once the object is destroyed for everyone.
    public bool IsValid() => !m_destroyed;

    internal void MarkDestroyed() => m_destroyed = true;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value ?? "";
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, Quaternion value) => m_values[hash] = value;

    // An object id goes under the pair of keys GetHashZDOID gives: the peer, then the number.
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key);
        long id = GetLong(hashes.Value);
        return user == 0 && id == 0 ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    private T Get<T>(int hash, T defaultValue) =>
        m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
}

// A networked object's view of its record. A new object makes its own record and owns it; a
// copy made by ZNetScene.CreateObject binds to an existing record without owning it, as a peer's
// copy does.
public partial class ZNetView : MonoBehaviour
{
    // Set around an Instantiate to make the object without a record (a local-only object).
    public static bool m_forceDisableInit;

    // The record the next view made by ZNetScene.CreateObject binds to.
    internal static ZDO s_initZDO;

    private ZDO m_zdo;
    private bool m_owner;

    private void Awake()
    {
        m_zdo = null;
        m_owner = false;
        ZDO bind = s_initZDO;
        s_initZDO = null;
        ZNetScene scene = ZNetScene.instance;
        if (m_forceDisableInit || scene == null)
        {
            return;
        }
        if (bind != null)
        {
            m_zdo = bind;
        }
        else
        {
            m_zdo = scene.CreateZDO(Utils.GetPrefabName(gameObject).GetStableHashCode(), transform.position, transform.rotation);
            m_owner = true;
        }
        scene.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(zdo, this);
            // An owned object destroyed outright takes its record with it: this world has no
            // zones to unload objects into and bring them back from.
            if (m_owner)
            {
                ZNetScene.instance.DestroyZDO(zdo);
            }
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => m_zdo != null && m_owner;

    // The view lets go of its record; the record itself stays.
    public void ResetZDO()
    {
        m_zdo = null;
    }
}

// The networked objects of the world: the prefabs by name hash, every record by id and the
// instance that stands for each record here.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    // The records by id (the game keeps them in its record manager).
    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    // Copies bound to records another view owns.
    private readonly List<ZNetView> m_peers = new List<ZNetView>();
    private uint m_nextId;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Owned objects keep their record's place current; copies follow it, or go with their record.
    private void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value != null && pair.Value.IsOwner())
            {
                Sync(pair.Key, pair.Value);
            }
        }
        for (int i = m_peers.Count - 1; i >= 0; i--)
        {
            ZNetView view = m_peers[i];
            if (view == null)
            {
                m_peers.RemoveAt(i);
            }
            else if (view.GetZDO() != null && !view.GetZDO().IsValid())
            {
                m_peers.RemoveAt(i);
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
            else if (view.GetZDO() != null)
            {
                // A copy stands where its record says, as the game's transform sync puts it.
                view.transform.SetPositionAndRotation(view.GetZDO().GetPosition(), view.GetZDO().GetRotation());
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // Prefabs added to m_prefabs after the scene woke are found by their name too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        foreach (GameObject candidate in m_prefabs)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone() || !m_zdos.TryGetValue(id, out ZDO zdo))
        {
            return null;
        }
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    // Destroys a networked object: its owner destroys the record for everyone, a peer only its copy.
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            bool owner = view.IsOwner();
            view.ResetZDO();
            RemoveInstance(zdo, view);
            if (owner)
            {
                DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    // The instance a peer makes for a record it receives: the record's prefab at the record's
    // place, its view bound to that record and not owning it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return null;
        }
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView owner = FindInstance(zdo);
        if (owner != null && owner.IsOwner())
        {
            Sync(zdo, owner);
        }
        ZNetView.s_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    internal ZDO CreateZDO(int prefab, Vector3 position, Quaternion rotation)
    {
        long user = ZNet.instance != null ? ZNet.instance.GetUID() : 1L;
        var zdo = new ZDO(new ZDOID(user, ++m_nextId));
        zdo.SetPrefab(prefab);
        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        zdo.MarkDestroyed();
        m_zdos.Remove(zdo.m_uid);
    }

    // The first live view of a record stands for it here; the owner's, as it comes first.
    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        if (!view.IsOwner())
        {
            m_peers.Add(view);
        }
        if (!m_instances.TryGetValue(zdo, out ZNetView present) || present == null)
        {
            m_instances[zdo] = view;
        }
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView present) && ReferenceEquals(present, view))
        {
            m_instances.Remove(zdo);
        }
        m_peers.Remove(view);
    }

    private static void Sync(ZDO zdo, ZNetView view)
    {
        zdo.SetPosition(view.transform.position);
        zdo.SetRotation(view.transform.rotation);
    }
}

// The network session: here the one peer, which is also the server.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The local peer's id, the user part of the object ids it makes.
    private long m_sessionID = 1L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The network clock: the game time.
    public double GetTimeSeconds() => Time.time;

    public long GetUID() => m_sessionID;
}
