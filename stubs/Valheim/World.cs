// Stand-in for Valheim's items, inventories, terrain, locations, areas, wards, profile and text (host program,
// not served here): only the members src/ uses. The host's part places heightmaps, locations and wards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); float GetHoverOffset() => 0f; }
/// <summary>A component told that its piece is being removed.</summary>
public interface IRemoved { void OnRemoved(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy = 13, Tool = 19 }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }
        public SharedData m_shared = new();
        public int m_stack = 1;
        public bool m_cheated;
        [NonSerialized] public GameObject m_dropPrefab;
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();

    void Awake() { if (!m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null; }

    /// <summary>Puts the item into the world as a new pickup of its drop prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
    public static void OnCreateNew(ItemDrop item, bool cheated) => item.m_itemData.m_cheated = cheated;
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new();
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public bool HaveItem(string name) => CountItems(name) > 0;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void RemoveAll() => m_inventory.Clear();
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) return;
        }
    }
    /// <summary>Fills partial stacks first, then free slots; false when the amount does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
            + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int put = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        return true;
    }
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }
    /// <summary>Version, count, then each item's prefab name and stack.</summary>
    public void Save(ZPackage pkg)
    {
        // The stub writes only a version, the count and each item's prefab name and stack, while
        // Valheim's inventory also saves further per-item state such as grid position, durability
        // and quality.
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) { pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        if (pkg.Size() == 0) return;
        pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            m_inventory.Add(item);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
}

/// <summary>A square of terrain, m_width across, centred on its transform, with flat ground at its height.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f, m_cultivation, m_vegetation = 1f;
    public Action m_clearConnectedWearNTearCache;
    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);
    public static Heightmap FindHeightmap(Vector3 p) => s_heightmaps.FirstOrDefault(h => h && Mathf.Abs(p.x - h.transform.position.x) <= h.m_width / 2 && Mathf.Abs(p.z - h.transform.position.z) <= h.m_width / 2);
    public static Biome FindBiome(Vector3 p) { Heightmap h = FindHeightmap(p); return h ? h.GetBiome(p) : Biome.None; }
    /// <summary>
    /// The stub gives the map's one biome for any point, while Valheim's heightmap works out the
    /// biome from the position asked about.
    /// </summary>
    public Biome GetBiome(Vector3 p) => m_biome;
    public float GetCultivationMask(Vector3 p) => m_cultivation;
    public bool IsCultivated(Vector3 p) => m_cultivation > 0.5f;
    public float GetVegetationMask(Vector3 p) => m_vegetation;
}

public enum GlobalKeys { NoBuildCost, DungeonBuild, NoMap, NoPortals }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public readonly HashSet<string> m_globalKeys = new();
    void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    /// <summary>
    /// The stub answers with the flat height of the heightmap under the point, or 0 off every map,
    /// while Valheim samples the terrain surface there.
    /// </summary>
    public float GetGroundHeight(Vector3 p) { Heightmap h = Heightmap.FindHeightmap(p); return h ? h.transform.position.y : 0f; }
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);
    bool Inside(Vector3 p) => Flat(p, transform.position) < m_exteriorRadius;
    internal static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
    public static Location GetLocation(Vector3 point) => s_allLocations.FirstOrDefault(l => l && l.Inside(point));
    public static bool IsInsideNoBuildLocation(Vector3 point) => s_allLocations.Any(l => l && l.m_noBuild && l.Inside(point));
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    static readonly List<EffectArea> s_allAreas = new();
    public Type m_type = Type.None;
    void OnEnable() => s_allAreas.Add(this);
    void OnDisable() => s_allAreas.Remove(this);
    float Radius { get { SphereCollider s = GetComponent<SphereCollider>(); return s ? s.radius * Mathf.Abs(transform.lossyScale.x) : 0.5f; } }
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.Radius + radius);
}

/// <summary>A ward: while enabled, only its creator and permitted players may act within m_radius.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    public readonly List<long> m_permitted = new();
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_allAreas.Add(this); }
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    bool IsInside(Vector3 point, float radius) => Location.Flat(point, transform.position) < m_radius + radius;
    long Creator { get { Piece p = GetComponent<Piece>(); return p ? p.GetCreator() : 0; } }
    /// <summary>
    /// The stub ignores flash and wardCheck, while in Valheim a denied check with flash set makes
    /// the ward flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius) && area.Creator != player && !area.IsPermitted(player)) return false;
        return true;
    }
}

public enum PlayerStatType { Deaths, Builds, Crafts, BossesKilled, ItemStandUses }

public class PlayerProfile
{
    public class PlayerStats
    {
        public readonly Dictionary<PlayerStatType, float> m_stats = new();
        public readonly Dictionary<string, float>[] m_enemyStats = { new() };
    }
    public static bool s_bypassCheatChecks;
    public readonly PlayerStats[] m_playerStats = { new() };
    string m_playerName;
    long m_playerID;
    Vector3? m_customSpawnPoint;
    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new("Player", 1);
    void Awake() { instance = this; ZRoutedRpc.instance?.Register<string, int>("RPC_RegisterKill", RPC_RegisterKill); }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool cheated = false)
    {
        var stats = m_playerProfile.m_playerStats[0].m_stats;
        stats[stat] = stats.GetValueOrDefault(stat) + amount;
    }
    void RPC_RegisterKill(long sender, string enemyName, int bossNumber)
    {
        var enemies = m_playerProfile.m_playerStats[0].m_enemyStats[0];
        enemies[enemyName] = enemies.GetValueOrDefault(enemyName) + 1f;
        if (bossNumber > 0) IncrementPlayerStat(PlayerStatType.BossesKilled);
    }
}

public class Localization
{
    public static Localization instance = new();
    string m_language = "English";
    internal readonly Dictionary<string, Dictionary<string, string>> m_words = new();
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string language, string key, string text)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new();
        words[key] = text;
    }
    string Word(string key) => m_words.GetValueOrDefault(m_language)?.GetValueOrDefault(key) ?? m_words.GetValueOrDefault("English")?.GetValueOrDefault(key);
    public string Localize(string text) => text == null ? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => Word(m.Groups[1].Value) ?? m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) { string n = go.name; int i = n.IndexOf('('); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }
}

public static class StringExtensionMethods
{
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

public enum UGCType { Text, PlayerName, ServerName }

/// <summary>The host's word filter; this stand-in lets every name through.</summary>
public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, long playerID = 0) => text;
}

/// <summary>The host marks ZDOs created under cheats; the stand-in world has none.</summary>
public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo.GetBool("cheated");
}
