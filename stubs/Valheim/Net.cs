// Stand-in for the game's networking: one game session in one process. ZDOs hold each object's
// shared values; an RPC is queued and delivered at the next Engine.Step to the handler registered
// under its name on the same ZNetView, with the sending session's id as sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every process (FNV-1a over the UTF-16 code units).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private DateTime m_time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(new System.Random().NextInt64(1L, long.MaxValue));
    }

    /// <summary>The network clock, which Engine.Step advances.</summary>
    public DateTime GetTime()
    {
        return m_time;
    }

    internal static void Advance(float seconds)
    {
        if (instance != null) instance.m_time = instance.m_time.AddSeconds(seconds);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(string name, bool value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, float value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, long value) { m_values[name.GetStableHashCode()] = value; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextId;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public long GetSessionID()
    {
        return m_sessionID;
    }

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextId) };
        zdo.SetOwner(m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objects.Remove(zdo.m_uid);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }
}

public class ZNetView : MonoBehaviour
{
    internal struct Call
    {
        internal ZNetView View;
        internal string Method;
        internal long Sender;
        internal object[] Args;
    }

    internal static readonly List<Call> s_queue = new List<Call>();
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        // Every view makes a fresh ZDO owned by this session in this stub, whereas the game's
        // ZNetView takes the ZDO that ZNetScene made for it while spawning.
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDOMan.instance?.DestroyZDO(m_zdo);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID(); }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = f;
    }

    /// <summary>Sends to the owner of this view's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>
    /// Every session lives in this process, so the target's handler is the one registered here.
    /// </summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        s_queue.Add(new Call { View = this, Method = method, Sender = ZDOMan.instance.GetSessionID(), Args = parameters });
    }

    internal static void DeliverQueued()
    {
        Call[] calls = s_queue.ToArray();
        s_queue.Clear();
        foreach (Call call in calls)
        {
            if (call.View == null || !call.View.m_functions.TryGetValue(call.Method, out Delegate handler)) continue;
            object[] args = new object[call.Args.Length + 1];
            args[0] = call.Sender;
            call.Args.CopyTo(args, 1);
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (System.Reflection.TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
            }
        }
    }
}
