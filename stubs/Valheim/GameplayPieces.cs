// Stand-in for Valheim's build pieces, piece tables, wear and support, crafting stations and effects
// (host program, not served here): only the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Building = 1, Roof = 2, Floor = 4, Wall = 8, Door = 16, Storage = 32, Crafting = 64, Utility = 128,
        Decorative = 256, Furniture = 512, Lit = 1024, Torch = 2048, Comfort = 4096, PortalBuilder = 8192, Outdoor = 16384, Defense = 32768
    }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet, Tent }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_extraAmountOnlyOneIngredient, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_isUpgrade, m_repairPiece;
    public ComfortGroup m_comfortGroup;
    public int m_comfort;
    public bool m_groundPiece, m_allowAltGroundPlacement, m_groundOnly, m_cultivatedGroundOnly, m_vegetationGroundOnly, m_waterPiece;
    public bool m_clipGround, m_clipEverything, m_noInWater, m_notOnWood, m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor;
    public bool m_noClipping, m_onlyInTeleportArea, m_allowedInDungeons, m_allowedInDeepSnow, m_requireDeepSnow, m_allowRotatedOverlap;
    public float m_spaceRequirement, m_blockRadius, m_returnResourceHeightOffset = 1f;
    public List<Piece> m_blockingPieces = new();
    public bool m_canBeRemoved = true;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public int m_extraPlacementDistance;
    public EffectList m_placeEffect = new();
    public CraftingStation m_craftingStation;
    public GameObject m_destroyedLootPrefab;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    static readonly List<Piece> s_allPieces = new();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Placement ghosts are not world pieces.
        if (!ZNetView.m_forceDisableInit) s_allPieces.Add(this);
    }
    void OnDestroy() => s_allPieces.Remove(this);

    static bool Listed(Piece p) => p && p.gameObject.activeInHierarchy && p.gameObject.layer != LayerMask.NameToLayer("ghost");

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (Listed(piece) && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    /// <summary>Direct children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.CompareTag("snappoint")) points.Add(child);
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (!Listed(piece) || Vector3.Distance(point, piece.transform.position) >= radius) continue;
            pieces.Add(piece);
            piece.GetSnapPoints(points);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>A piece holding a non-empty container cannot be removed.</summary>
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>();
        return !container || container.CanBeRemoved();
    }

    /// <summary>Drops the recoverable build cost; world-generated pieces give a third.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        bool placed = IsPlacedByPlayer();
        Vector3 at = transform.position + Vector3.up * m_returnResourceHeightOffset;
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_resItem || !requirement.m_recover) continue;
            int amount = placed ? requirement.m_amount : Mathf.Max(1, requirement.m_amount / 3);
            Gameplay.Drop(requirement.m_resItem.gameObject, amount, at);
        }
    }
}

/// <summary>Small helpers shared by the gameplay stand-ins.</summary>
static class Gameplay
{
    internal static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    /// <summary>Drops amount of an item prefab in stacks.</summary>
    internal static void Drop(GameObject prefab, int amount, Vector3 position)
    {
        ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!source) return;
        while (amount > 0)
        {
            ItemDrop.ItemData item = source.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Max(1, Mathf.Min(amount, item.m_shared.m_maxStackSize));
            ItemDrop.DropItem(item, 0, position, Quaternion.identity);
            amount -= item.m_stack;
        }
    }

    internal static GameObject ItemPrefab(string name) => ObjectDB.instance && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetItemPrefab(name) : null;

    /// <summary>True when a solid collider lies above the point (something overhead keeps the rain off).</summary>
    internal static bool Covered(Vector3 point)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        return Physics.RaycastAll(point, Vector3.up, 30f, mask, QueryTriggerInteraction.Ignore).Any(h => h.distance > 0.05f);
    }

    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public HashSet<Piece> m_availablePieces = new();
    public Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.Misc;
    List<List<Piece>> m_availablePiecesByCategory = new();
    Piece m_selectedPiece;

    void EnsureLists()
    {
        while (m_availablePiecesByCategory.Count < (int)Piece.PieceCategory.Max) m_availablePiecesByCategory.Add(new List<Piece>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        EnsureLists();
        m_availablePieces.Clear();
        foreach (List<Piece> list in m_availablePiecesByCategory) list.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) continue;
            if (!noPlacementCost && (!knownRecipies.Contains(piece.m_name) || !piece.m_enabled ||
                hideUnavailable && !player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild))) continue;
            m_availablePieces.Add(piece);
            if (piece.m_category == Piece.PieceCategory.All) foreach (List<Piece> list in m_availablePiecesByCategory) list.Add(piece);
            else m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }

    public List<Piece> GetAvailablePieces(int category)
    {
        EnsureLists();
        return category >= 0 && category < m_availablePiecesByCategory.Count ? m_availablePiecesByCategory[category] : new List<Piece>();
    }
    public List<Piece> GetPiecesInSelectedCategory() => GetAvailablePieces((int)m_selectedCategory);
    public Piece GetSelectedPiece() => m_selectedPiece;
    /// <summary>Selects an available piece (null clears the selection).</summary>
    public bool SetSelected(Piece piece)
    {
        if (piece && !m_availablePieces.Contains(piece)) return false;
        m_selectedPiece = piece;
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Frostwood }

    public float m_health = 100f;
    public MaterialType m_materialType;
    /// <summary>
    /// This stub never reads m_noRoofWear, so no piece here takes weather wear. In the game, a
    /// piece with this flag set loses health while it is wet and has no roof over it.
    /// </summary>
    public bool m_noRoofWear = true;
    /// <summary>True when the piece wears without support (it needs support).</summary>
    public bool m_noSupportWear = true;
    public bool m_supports = true, m_burnable = true;
    public EffectList m_destroyedEffect = new(), m_hitEffect = new(), m_switchEffect = new();
    public Action m_onDestroyed, m_onDamaged;

    static readonly List<WearNTear> s_allInstances = new();
    ZNetView m_nview;
    Piece m_piece;
    float m_support;
    bool m_highlighted;
    List<Collider> m_colliders;
    List<WearNTear> m_supportCache;
    Heightmap m_connectedHeightMap, m_heightmap;
    Heightmap.Biome m_biome;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview || !m_nview.IsValid()) return;
        s_allInstances.Add(this);
        m_support = GetMaxSupport();
        m_nview.Register("WNTRepair", RPC_Repair);
        m_nview.Register<bool>("WNTRemove", RPC_Remove);
        m_nview.Register<float>("WNTDamage", RPC_Damage);
        SetupColliders();
        m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);
        if (m_connectedHeightMap) m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
        InvokeRepeating(nameof(WearTick), 1f, 1f);
    }

    void OnDestroy()
    {
        s_allInstances.Remove(this);
        if (m_connectedHeightMap) m_connectedHeightMap.m_clearConnectedWearNTearCache -= ClearCachedSupport;
    }

    public void OnPlaced() { m_support = GetMaxSupport(); ClearCachedSupport(); }

    void WearTick() => UpdateWear(Time.time);

    /// <summary>Support check: pieces that need support lose it away from the ground and collapse.</summary>
    void UpdateWear(float time)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!m_heightmap)
        {
            m_heightmap = Heightmap.FindHeightmap(transform.position);
            m_biome = m_heightmap ? m_heightmap.GetBiome(transform.position) : Heightmap.Biome.None;
        }
        if (m_noSupportWear)
        {
            UpdateSupport();
            if (!HaveSupport()) ApplyDamage(GetHealth());
        }
        else m_support = GetMaxSupport();
    }

    /// <summary>
    /// Loss here is a flat amount taken off at every link in any direction. In the game, each
    /// material has fractional losses, and these differ for vertical and horizontal links.
    /// </summary>
    void GetMaterialProperties(out float maxSupport, out float minSupport, out float loss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; loss = 100f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; loss = 150f; break;
            case MaterialType.HardWood: case MaterialType.Frostwood: maxSupport = 140f; minSupport = 10f; loss = 14f; break;
            case MaterialType.Marble: case MaterialType.Ashstone: case MaterialType.Ancient: maxSupport = 1500f; minSupport = 100f; loss = 140f; break;
            default: maxSupport = 100f; minSupport = 10f; loss = 10f; break;
        }
    }
    float GetMaxSupport() { GetMaterialProperties(out float max, out _, out _); return max; }
    public float GetSupport() => m_support;
    bool HaveSupport() { GetMaterialProperties(out _, out float min, out _); return m_support >= min; }

    /// <summary>Grounded pieces hold full support; others take the best touching neighbour's support less this material's loss.</summary>
    void UpdateSupport()
    {
        GetMaterialProperties(out float max, out _, out float loss);
        if (m_colliders == null) SetupColliders();
        if (OnGround()) { m_support = max; return; }
        if (m_supportCache == null)
        {
            int mask = LayerMask.GetMask("piece", "piece_nonsolid");
            m_supportCache = m_colliders.Where(c => c && c.enabled)
                .SelectMany(c => Physics.OverlapBox(c.bounds.center, c.bounds.extents + Vector3.one * 0.1f, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                .Select(c => c.GetComponentInParent<WearNTear>()).Where(w => w && w != this && w.m_supports).Distinct().ToList();
        }
        float best = 0f;
        foreach (WearNTear other in m_supportCache)
            if (other) best = Mathf.Max(best, Mathf.Min(other.m_support, other.GetMaxSupport()) - loss);
        m_support = Mathf.Min(best, max);
    }

    bool OnGround()
    {
        int ground = LayerMask.GetMask("terrain", "static_solid", "Default");
        foreach (Collider c in m_colliders)
        {
            if (!c || !c.enabled) continue;
            Bounds b = c.bounds;
            if (ZoneSystem.instance && b.min.y <= ZoneSystem.instance.GetGroundHeight(b.center) + 0.2f) return true;
            if (Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.1f, Quaternion.identity, ground, QueryTriggerInteraction.Ignore)
                .Any(o => !o.transform.IsChildOf(transform))) return true;
        }
        return false;
    }

    void SetupColliders()
    {
        m_colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToList();
        ClearCachedSupport();
    }
    void ClearCachedSupport() => m_supportCache = null;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        m_nview.InvokeRPC("WNTRepair");
        return true;
    }
    void RPC_Repair(long sender)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("health", m_health);
    }

    /// <summary>Deals damage; at zero health the piece breaks and drops its resources.</summary>
    public void ApplyDamage(float damage)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("WNTDamage", damage);
    }
    void RPC_Damage(long sender, float damage)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        m_hitEffect?.Create(transform.position, transform.rotation, null);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(false);
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("WNTRemove", blockDrop);
    }
    void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) Destroy(blockDrop);
    }

    void Destroy(bool blockDrop)
    {
        if (!m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece) m_piece.DropResources();
        m_destroyedEffect?.Create(transform.position, transform.rotation, null);
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Highlight()
    {
        // This stub only raises a flag for 0.2 seconds. The game tints the piece's renderers to
        // show how much support it has.
        m_highlighted = true;
        CancelInvoke(nameof(ResetHighlight));
        Invoke(nameof(ResetHighlight), 0.2f);
    }
    void ResetHighlight() => m_highlighted = false;
    public bool IsHighlighted() => m_highlighted;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_extraRangePerLevel, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_showBasicRecipies, m_canRepair = true, m_hasCraftTab = true, m_upgrader;
    public Transform m_roofCheckPoint, m_connectionPoint;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;

    static readonly List<CraftingStation> m_allStations = new();

    void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (ZNetView.m_forceDisableInit || view && !view.IsValid()) return;
        m_allStations.Add(this);
    }
    void OnDestroy() => m_allStations.Remove(this);

    /// <summary>1 plus the number of distinct extension names in reach.</summary>
    public int GetLevel()
    {
        var names = new HashSet<string>();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
            if (extension && extension.m_craftingStation && extension.m_craftingStation.m_name == m_name &&
                Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
                names.Add(extension.GetExtensionName());
        return 1 + names.Count;
    }
    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange()) return station;
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float distance = range;
        foreach (CraftingStation station in m_allStations)
        {
            if (!station || station.m_name != name) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d <= distance) { distance = d; best = station; }
        }
        return best;
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public GameObject m_connectionPrefab;
    public Vector3 m_connectionOffset;

    internal static readonly List<StationExtension> m_allExtensions = new();

    void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (ZNetView.m_forceDisableInit || view && !view.IsValid()) return;
        m_allExtensions.Add(this);
    }
    void OnDestroy() => m_allExtensions.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetExtensionName() => GetComponent<Piece>().m_name;

    public CraftingStation FindClosestStationInRange(Vector3 point) =>
        m_craftingStation ? CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, point, m_maxStationDistance) : null;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_scale;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public bool HasEffects() => m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab);

    /// <summary>Spawns every enabled effect prefab at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        // The variant argument is ignored here, so every enabled entry spawns. In the game, an
        // entry that has its own variant set spawns only when the requested variant matches it.
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) instance.transform.SetParent(baseParent, true);
            if (effect.m_scale) instance.transform.localScale = Vector3.one * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
