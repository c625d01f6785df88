// Stand-in for the game's own classes around its stations: one local peer with its networked
// objects and RPCs, the item and prefab registries, items, players with their inventory and
// skills, wards and the text lookup. The game's server, world and rendering are not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game
{
    public static bool isModded;
}

public class ZNet : MonoBehaviour
{
    /// <summary>
    /// The id of the one peer here; it sends every RPC and owns what it builds.
    /// </summary>
    internal const long LocalPeerId = 1L;

    public static ZNet instance;

    /// <summary>
    /// True on a server or in single-player, false on a client connected to a server.
    /// </summary>
    public static bool m_isServer;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        instance = null;
        ZRoutedRpc.instance = null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    /// <summary>
    /// The game builds its world here; the stand-in has none, so this only marks where a session
    /// starts.
    /// </summary>
    private void Start()
    {
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Dispatch(rpcs, targetPeerID, methodName, parameters);

    /// <summary>
    /// With one peer, a call to it or to everybody runs its handler at once and any other target
    /// is nobody.
    /// </summary>
    internal static void Dispatch(Dictionary<string, Delegate> rpcs, long target, string method, object[] parameters)
    {
        if ((target == ZNet.LocalPeerId || target == ZNetView.Everybody) && rpcs.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke([ZNet.LocalPeerId, .. parameters]);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private Dictionary<string, Delegate> rpcs;
    private ZDO zdo;
    private long owner;

    /// <summary>
    /// An object placed on this peer starts out owned by it.
    /// </summary>
    private void Awake()
    {
        rpcs = new Dictionary<string, Delegate>();
        zdo = new ZDO();
        owner = ZNet.LocalPeerId;
    }

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => owner == ZNet.LocalPeerId;
    public bool HasOwner() => owner != 0L;
    public void ClaimOwnership() => owner = ZNet.LocalPeerId;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => rpcs[name] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(owner, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.Dispatch(rpcs, targetID, method, parameters);
}

/// <summary>
/// A networked object's values, by key; a value read as another type than it was set reads as the
/// default.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public long GetLong(string name, long defaultValue = 0L) => Get(Hash(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(Hash(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(Hash(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(Hash(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public void Set(string name, object value) => Set(Hash(name), value);
    public void Set(int hash, object value) => values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    /// <summary>
    /// The same text gives the same key on every peer and in every run, which string.GetHashCode
    /// does not promise.
    /// </summary>
    internal static int Hash(string text)
    {
        int hash = 5381;
        foreach (char c in text)
            hash = hash * 33 ^ c;
        return hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_cheated = ZDO.Hash("cheated");
    public static readonly int s_fuel = ZDO.Hash("fuel");
    public static readonly int s_cheatedQueued = ZDO.Hash("cheatedQueued");
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_bakeTimer = ZDO.Hash("bakeTimer");
    public static readonly int s_content = ZDO.Hash("content");
    public static readonly int s_startTime = ZDO.Hash("startTime");
    public static readonly int s_ammo = ZDO.Hash("ammo");
    public static readonly int s_ammoType = ZDO.Hash("ammoType");
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => ZDO.Hash(prefab.name) == hash);
}

public static class Utils
{
    /// <summary>
    /// A placed copy is named after its prefab with "(Clone)" after it.
    /// </summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// Every item that exists, prefabs included; a copy's drop prefab is the prefab it came from.
    /// </summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        if (!m_itemData.m_dropPrefab)
            m_itemData.m_dropPrefab = gameObject;
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static void OnCreateNew(ItemDrop item, bool cheated) => item.m_itemData.m_cheated = cheated;

    internal override Component Clone()
    {
        var copy = (ItemDrop)base.Clone();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public int m_stack = 1;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public float m_maxDurability = 100f;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    /// <summary>
    /// A stack of the prefab's item, as picking it up would give.
    /// </summary>
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        items.Add(item);
    }

    public ItemDrop.ItemData GetItem(string name) => items.Find(item => item.m_shared.m_name == name);

    public int CountItems(string name) => items.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
            items.Remove(item);
    }

    /// <summary>
    /// Takes one of the first wanted item that the inventory holds, and tells which one that was.
    /// </summary>
    internal ItemDrop TakeFirst(IEnumerable<ItemDrop> wanted)
    {
        foreach (ItemDrop want in wanted)
        {
            ItemDrop.ItemData item = want ? GetItem(want.m_itemData.m_shared.m_name) : null;
            if (item == null)
                continue;
            RemoveOneItem(item);
            return want;
        }
        return null;
    }
}

public class Piece : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<Player> m_permitted = new List<Player>();

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>
    /// A point inside an enabled ward is off limits unless the ward permits the local player.
    /// </summary>
    public static bool CheckAccess(Vector3 point) =>
        !s_allAreas.Exists(area => area.m_enabled && !area.m_permitted.Contains(Player.m_localPlayer) &&
                                   (area.transform.position - point).sqrMagnitude <= area.m_radius * area.m_radius);
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory inventory = new Inventory();
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    public Inventory GetInventory() => inventory;

    /// <summary>
    /// A negative value takes skill back.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value)
    {
        if (skill != Skills.SkillType.None)
            m_skillLevels[skill] = m_skillLevels.GetValueOrDefault(skill) + value;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Cooking
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Filled by the host: each word, without its $, and the text shown for it.
    /// </summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Words missing from the table stay as they are.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string shown) ? shown : match.Value);
}

public class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Select(prefab => UnityEngine.Object.Instantiate(prefab, basePos, baseRot)).ToArray();
}
