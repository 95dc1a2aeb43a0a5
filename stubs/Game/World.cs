// Stand-in for the game's world objects and input (ZDO, ZDOID, ZDOMan, ZDOVars, ZNetView, ZNetScene,
// Utils, ZLog, ZInput): plain replacements holding only what the plugin calls; the game cannot be had here.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// These keys are hashed by this stub's own string hash in ZDO.Hash, so the numbers need not match
/// the hashes the game uses for the same names.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_stamina = ZDO.Hash("stamina");
    public static readonly int s_tamed = ZDO.Hash("tamed");
    public static readonly int s_health = ZDO.Hash("health");
    public static readonly int s_spawnTime = ZDO.Hash("spawntime");
    public static readonly int s_haveSaddle = ZDO.Hash("HaveSaddle");
    public static readonly int s_tameLastFeeding = ZDO.Hash("TameLastFeeding");
}

// Typed values by string key or by its hash, with an owner and a position.
public class ZDO
{
    public ZDOID m_uid;
    public string m_prefabName = "";
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new();

    public static int Hash(string key)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in key) hash = hash * 33 + c;
            return hash;
        }
    }

    public bool Has(int hash) => m_values.ContainsKey(hash);
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public bool GetBool(string name, bool defaultValue = false) => Get(Hash(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(Hash(name), defaultValue);
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1;

    public ZDOMan() => instance = this;
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, string prefabName)
    {
        ZDO zdo = new() { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_prefabName = prefabName };
        zdo.SetOwner(s_sessionID);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

// A networked object's view: its ZDO, ownership and RPCs (one process: handlers run at once).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions = new();

    private void Awake() => m_zdo = (ZDOMan.instance ?? new ZDOMan()).CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject));

    // The owner keeps the ZDO's position current, so it stays known once the object is unloaded.
    private void Update()
    {
        if (IsValid() && IsOwner()) m_zdo.SetPosition(transform.position);
    }

    // Each instance registers its own RPCs in Awake; a copy does not share the original's table.
    internal override void OnCloned() { base.OnCloned(); m_functions = new(); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
    public string GetPrefabName() => m_zdo.m_prefabName;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }

    public void Destroy()
    {
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
        Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end < 0 ? name : name.Substring(0, end);
    }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
}

// The game's named buttons over the keys (Joy* names to controller buttons); a reset button
// reads as up for the rest of the frame.
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 },
        { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Use", KeyCode.E },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "JoyJump", KeyCode.JoystickButton0 }, { "JoyAttack", KeyCode.JoystickButton1 }, { "JoyBlock", KeyCode.JoystickButton2 },
        { "JoyUse", KeyCode.JoystickButton3 }, { "JoyLTrigger", KeyCode.JoystickButton4 }, { "JoyRTrigger", KeyCode.JoystickButton5 },
        { "JoySecondaryAttack", KeyCode.JoystickButton5 }, { "JoyMap", KeyCode.JoystickButton6 }, { "JoyMenu", KeyCode.JoystickButton7 },
        { "JoyLStick", KeyCode.JoystickButton8 }, { "JoyRStick", KeyCode.JoystickButton9 }, { "JoyDPadLeft", KeyCode.JoystickButton10 },
        { "JoyDPadRight", KeyCode.JoystickButton11 }, { "JoyDPadUp", KeyCode.JoystickButton12 }, { "JoyDPadDown", KeyCode.JoystickButton13 },
    };
    private static readonly Dictionary<string, int> s_resetFrame = new();

    private static bool Lookup(string name, out KeyCode key)
    {
        if (s_buttons.TryGetValue(name, out key)) return !(s_resetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount);
        if (name.StartsWith("JoyButton") && int.TryParse(name.Substring(9), out int n)) { key = KeyCode.JoystickButton0 + n; return true; }
        return false;
    }

    public static bool GetButtonDown(string name) => Lookup(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => Lookup(name, out KeyCode key) && Input.GetKey(key);
    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}
