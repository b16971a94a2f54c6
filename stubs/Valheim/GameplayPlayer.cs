// Stand-in for Valheim's characters, player and building (host program, not served here): only the members src/ uses.
// Placement consumes inventory, removal drops resources, repair restores health, chairs and beds attach the player.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All = 999 }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected float m_currentHealth = -1f;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_currentHealth = m_health; }
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Min(health, m_health);
    public virtual bool IsDead() => m_currentHealth <= 0f;
    /// <summary>
    /// This is always false, and Player does not override it in this stub. The game's Player
    /// reports whether a teleport is in progress.
    /// </summary>
    public virtual bool IsTeleporting() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) { }
    public virtual void AttachStop() { }
    public virtual bool IsAttached() => false;
    public virtual Transform GetAttachPoint() => null;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;

    /// <summary>Equips an inventory item in the right hand and records its prefab hash on the network object.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        // This stub puts every item in the right hand. The game picks the slot by item type, for
        // example shields to the left hand and armour to their own slots.
        m_rightItem = item;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0);
        return true;
    }
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        m_rightItem = null;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, 0);
    }

    /// <summary>Eats or drinks one of a consumable item.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        return inventory.RemoveOneItem(item);
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NeedOtherPlayersAway, ExtensionMaxLimit }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();

    public Dictionary<string, string> m_customData = new();
    public float m_maxPlaceDistance = 5f;
    bool m_noPlacementCost;
    long m_playerID;
    string m_playerName = "";
    readonly HashSet<string> m_knownRecipes = new(), m_knownMaterial = new(), m_uniques = new(), m_knownStations = new();
    readonly Dictionary<string, string> m_knownTexts = new();
    // Placement state (private as in the game; src reaches it through Harmony).
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    GameObject m_placementGhost;
    Piece m_ghostSource;
    bool m_placementGhostValid;
    Piece m_hoveringPiece;
    int m_placeRotation;
    int m_removeRayMask, m_placeRayMask;
    // Attachment state.
    bool m_attached, m_inBed, m_attachedToShip;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    GameObject m_attachColliderRoot;
    string m_attachAnimation = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        DestroyGhost();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    void Update()
    {
        if (m_attached) { if (!m_attachPoint) AttachStop(); else transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation); }
        if (this != m_localPlayer || IsDead()) return;
        LearnCarriedItems();
        UpdatePlacement(!Menu.IsVisible() && !UnifiedPopup.IsVisible(), Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;

    // Identity
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set("playerID", playerID); m_nview.GetZDO().Set("playerName", name); }
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Knowledge
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value)
    {
        if (value == m_noPlacementCost) return;
        m_noPlacementCost = value;
        UpdateAvailablePiecesList();
    }
    public void ToggleNoPlacementCost() => SetNoPlacementCost(!m_noPlacementCost);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownStation(CraftingStation station) => m_knownStations.Add(station.m_name);
    public void AddKnownText(string label, string text) => m_knownTexts[label] = text;
    public bool HaveKnownText(string label) => m_knownTexts.ContainsKey(label);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    /// <summary>Learns every carried item not yet known, as the game does when the inventory changes.</summary>
    void LearnCarriedItems()
    {
        bool learned = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            if (!m_knownMaterial.Contains(item.m_shared.m_name)) { AddKnownItem(item); learned = true; }
        if (learned) UpdateAvailablePiecesList();
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    // Equipment and build tool
    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        DestroyGhost();
        UpdateAvailablePiecesList();
        return true;
    }
    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (m_rightItem == null) DestroyGhost();
    }
    /// <summary>The piece table of the equipped building tool, or null.</summary>
    public PieceTable GetBuildTool() => m_rightItem?.m_shared.m_buildPieces;
    public bool InPlaceMode() => GetBuildTool();
    public Piece GetSelectedPiece() { PieceTable t = GetBuildTool(); return t ? t.GetSelectedPiece() : null; }
    public void SetSelectedPiece(Piece piece) { PieceTable t = GetBuildTool(); if (t) t.SetSelected(piece); }

    void UpdateAvailablePiecesList()
    {
        PieceTable table = GetBuildTool();
        if (!table) return;
        foreach (GameObject prefab in table.m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown)) m_knownRecipes.Add(piece.m_name);
        }
        table.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        CraftingStation station = piece.m_craftingStation;
        if (station && mode == RequirementMode.CanBuild && !CraftingStation.HaveBuildStationInRange(station.m_name, transform.position)) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown: if (!m_knownMaterial.Contains(name)) return false; break;
                case RequirementMode.CanAlmostBuild: if (!m_inventory.HaveItem(name)) return false; break;
                case RequirementMode.CanBuild: if (m_inventory.CountItems(name) < requirement.m_amount) return false; break;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (!requirement.m_resItem) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    // Placement
    Vector3 EyePoint => transform.position + Vector3.up * 1.6f;

    bool Aim(int mask, out RaycastHit hit, float extra = 0f)
    {
        hit = default;
        if (!GameCamera.instance) return false;
        Transform eye = GameCamera.instance.transform;
        return Physics.Raycast(eye.position, eye.forward, out hit, 50f, mask) && Vector3.Distance(hit.point, EyePoint) < m_maxPlaceDistance + extra;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { DestroyGhost(); m_hoveringPiece = null; return; }
        // Placing, removing and opening piece selection read fixed mouse buttons directly here.
        // The game goes through its remappable input bindings instead.
        if (takeInput && Input.GetKeyDown(KeyCode.Mouse1) && Hud.instance) Hud.instance.TogglePieceSelection();
        if (Hud.InBuildUi()) { if (m_placementGhost) m_placementGhost.SetActive(false); return; }
        Piece selected = GetBuildTool().GetSelectedPiece();
        UpdatePlacementGhost(selected);
        if (!takeInput) return;
        if (Input.GetKeyDown(KeyCode.Mouse0) && selected)
        {
            if (selected.m_repairPiece) Repair(GetRightItem(), selected);
            else TryPlacePiece(selected);
        }
        else if (Input.GetKeyDown(KeyCode.Mouse2)) RemovePiece();
    }

    void DestroyGhost()
    {
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_ghostSource = null;
    }

    void UpdatePlacementGhost(Piece selected)
    {
        m_hoveringPiece = null;
        if (!selected || selected.m_repairPiece)
        {
            DestroyGhost();
            if (Aim(m_removeRayMask, out RaycastHit aimed)) m_hoveringPiece = aimed.collider.GetComponentInParent<Piece>();
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (!m_placementGhost || m_ghostSource != selected)
        {
            DestroyGhost();
            // Like the game, the ghost is a copy whose network view never initialises.
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Object.Instantiate(selected.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.gameObject.name;
            int ghost = LayerMask.NameToLayer("ghost");
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
            m_ghostSource = selected;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!Aim(m_placeRayMask, out RaycastHit hit, piece.m_extraPlacementDistance))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
        else
        {
            m_placementGhost.SetActive(true);
            // Nothing here changes m_placeRotation, and there is no snapping. The ghost sits at
            // the raw hit point with yaw 0. The game snaps to nearby snap points and steps the
            // rotation with the scroll wheel.
            m_placementGhost.transform.SetPositionAndRotation(hit.point, Quaternion.Euler(0f, m_placeRotation * 22.5f, 0f));
            m_placementStatus = PlacementCheck(piece, hit);
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    PlacementStatus PlacementCheck(Piece piece, RaycastHit hit)
    {
        Vector3 point = m_placementGhost.transform.position;
        StationExtension extension = m_placementGhost.GetComponent<StationExtension>();
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        // Only the checks below run. The game also tests other placement flags, such as
        // m_noInWater, m_notOnWood and m_spaceRequirement.
        if (Location.IsInsideNoBuildLocation(point)) return PlacementStatus.NoBuildZone;
        if (!PrivateArea.CheckAccess(point, 0f, false, false)) return PlacementStatus.PrivateZone;
        if (extension && !extension.FindClosestStationInRange(point)) return PlacementStatus.ExtensionMissingStation;
        if (piece.m_onlyInTeleportArea && !EffectArea.IsPointInsideArea(point, EffectArea.Type.Teleport, 0f)) return PlacementStatus.NoTeleportArea;
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(point) & piece.m_onlyInBiome) == 0) return PlacementStatus.WrongBiome;
        if (!piece.m_allowedInDungeons && point.y > 3000f && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild)) return PlacementStatus.NotInDungeon;
        if (piece.m_cultivatedGroundOnly && (!heightmap || !heightmap.IsCultivated(point))) return PlacementStatus.NeedCultivated;
        if (piece.m_groundOnly && hit.collider.gameObject.layer != LayerMask.NameToLayer("terrain")) return PlacementStatus.Invalid;
        if (CheckPlacementGhostVSPlayers()) return PlacementStatus.MoreSpace;
        return PlacementStatus.Valid;
    }

    /// <summary>True when a solid ghost collider overlaps a standing player's body.</summary>
    bool CheckPlacementGhostVSPlayers()
    {
        if (!m_placementGhost) return false;
        Collider[] solids = m_placementGhost.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        foreach (Player player in s_players)
        {
            if (!player || player.IsDead()) continue;
            var body = new Bounds(player.transform.position + Vector3.up * 0.9f, new Vector3(0.6f, 1.8f, 0.6f));
            if (solids.Any(c => c.bounds.Intersects(body))) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(piece);
        if (!m_placementGhost || !m_placementGhost.activeSelf) return false;
        switch (m_placementStatus)
        {
            case PlacementStatus.Valid: break;
            case PlacementStatus.NoBuildZone: Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return false;
            case PlacementStatus.PrivateZone: Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false;
            case PlacementStatus.MoreSpace: Message(MessageHud.MessageType.Center, "$msg_needspace"); return false;
            case PlacementStatus.ExtensionMissingStation: Message(MessageHud.MessageType.Center, "$msg_extensionmissingstation"); return false;
            case PlacementStatus.WrongBiome: Message(MessageHud.MessageType.Center, "$msg_wrongbiome"); return false;
            case PlacementStatus.NoTeleportArea: Message(MessageHud.MessageType.Center, "$msg_noteleportarea"); return false;
            default: Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        return true;
    }

    /// <summary>Creates the network instance, marks its creator and pays the piece's cost from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        CraftingStation station = placed.GetComponentInChildren<CraftingStation>();
        if (station) AddKnownStation(station);
        Piece created = placed.GetComponent<Piece>();
        if (created) created.SetCreator(GetPlayerID());
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear) wear.OnPlaced();
        piece.m_placeEffect?.Create(pos, rot, placed.transform);
        ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!m_noPlacementCost)
        {
            CraftingStation station = piece.m_craftingStation;
            if (station && !CraftingStation.HaveBuildStationInRange(station.m_name, transform.position))
            {
                Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
        }
        return true;
    }

    /// <summary>Dismantles the aimed piece: its resources drop and the network object is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (!GameCamera.instance) return false;
        Transform eye = GameCamera.instance.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, EyePoint) >= m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        if (Location.IsInsideNoBuildLocation(piece.transform.position)) { Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return false; }
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        if (!CheckCanRemovePiece(piece)) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (!view) return false;
        if (!piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        piece.GetComponent<IRemoved>()?.OnRemoved();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove(false);
        else
        {
            view.ClaimOwnership();
            piece.DropResources();
            piece.m_placeEffect?.Create(piece.transform.position, piece.transform.rotation, null);
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>Repairs the hovered piece with the repair tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode()) return;
        Piece hovering = m_hoveringPiece;
        if (!hovering || !CheckCanRemovePiece(hovering) || !PrivateArea.CheckAccess(hovering.transform.position, 0f, true, false)) return;
        WearNTear wear = hovering.GetComponent<WearNTear>();
        if (wear && wear.Repair())
        {
            hovering.m_placeEffect?.Create(hovering.transform.position, hovering.transform.rotation, null);
            Message(MessageHud.MessageType.TopLeft, "$msg_repaired " + hovering.m_name);
        }
        else Message(MessageHud.MessageType.TopLeft, hovering.m_name + " $msg_doesnotneedrepair");
    }

    // Attachment (chairs, beds)
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) AttachStop();
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachColliderRoot = colliderRoot;
        m_inBed = isBed;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        // This stub only stores hideWeapons, the animation name and cameraPos, or drops them. The
        // game hides the hand items and plays the attach animation.
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }
    public override void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = m_inBed = m_attachedToShip = false;
        m_attachPoint = null;
        m_attachColliderRoot = null;
        m_attachAnimation = "";
    }
    public override bool IsAttached() => m_attached;
    public bool InBed() => m_attached && m_inBed;
    public override Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
}
