// Stand-in for Valheim's working props (host program, not served here): containers, beds, chairs, fires, cooking
// stations, doors, fermenters, item stands, boss stones, landmarks, spawners and pickables. Only the members src/ uses,
// each doing the plain work of the game: state lives on the network object and only its owner writes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    /// <summary>
    /// No member of this stub reads the privacy setting, so anyone can open a container marked
    /// Private. Valheim keeps a private container to the player who built it.
    /// </summary>
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// Nothing here reads the auto-destroy flag, so an emptied container stays. Valheim removes a
    /// container with this flag once it is empty.
    /// </summary>
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public GameObject m_destroyedLootPrefab;
    public ZNetView m_rootObjectOverride;

    ZNetView m_nview;
    Inventory m_inventory;
    byte[] m_saved;

    void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (!m_nview || !m_nview.IsValid()) return;
        Load();
        WearNTear wear = GetComponentInParent<WearNTear>();
        if (wear) wear.m_onDestroyed += DropAllItems;
        InvokeRepeating(nameof(CheckForChanges), 0.5f, 0.5f);
    }

    void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null || data.Length == 0) return;
        m_inventory.Load(new ZPackage(data));
        m_saved = data;
    }

    /// <summary>Writes the inventory to the network object; the owner does it whenever the contents change.</summary>
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_inventory.Save(package);
        byte[] data = package.GetArray();
        if (m_saved != null && data.SequenceEqual(m_saved)) return;
        m_saved = data;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
    }
    void CheckForChanges() { if (m_nview.IsValid() && m_nview.IsOwner()) Save(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0;
    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (!inUse) Save();
    }
    public bool CanBeRemoved() => m_inventory.NrOfItems() == 0;

    /// <summary>Opens the container for the user; Close or a second use closes it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (IsInUse()) { SetInUse(false); return true; }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        Load();
        SetInUse(true);
        return true;
    }
    public void Close() => SetInUse(false);

    /// <summary>Stores the item in the container (as dragging it into the open container would).</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_nview || !m_nview.IsValid() || !user.GetInventory().ContainsItem(item)) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (!m_inventory.AddItem(item)) return false;
        user.UnequipItem(item);
        user.GetInventory().RemoveItem(item);
        Save();
        return true;
    }

    void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
        Save();
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[$KEY_Use] $piece_container_open");
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    /// <summary>
    /// This stub never reads the radius, so a player can lie down with enemies close by. Valheim
    /// refuses sleep while enemies are within it.
    /// </summary>
    public float m_monsterCheckRadius = 20f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    static PlayerProfile Profile => Game.instance ? Game.instance.GetPlayerProfile() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner") : 0L;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : "";
    bool IsMine() => Profile != null && GetOwner() == Profile.GetPlayerID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSpawnPoint() => m_spawnPoint ? m_spawnPoint.position : transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrent()
    {
        if (!IsMine()) return false;
        PlayerProfile profile = Profile;
        return profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 1f;
    }

    void SetOwner(long uid, string name) => m_nview.InvokeRPC("SetOwner", uid, name);
    void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("owner", uid);
        m_nview.GetZDO().Set("ownerName", name);
    }

    /// <summary>A bed needs a roof over its spawn point.</summary>
    bool CheckExposure(Player human)
    {
        if (Gameplay.Covered(GetSpawnPoint())) return true;
        if (human) human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
        return false;
    }

    /// <summary>Unclaimed: claims and sets spawn. Own bed: sets spawn, or lies down when it already is the spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid()) return false;
        PlayerProfile profile = Profile;
        if (profile == null) return false;
        Player player = human as Player;
        if (GetOwner() == 0L)
        {
            if (!CheckExposure(player)) return false;
            SetOwner(profile.GetPlayerID(), profile.GetName());
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return false;
        }
        if (!IsMine()) { human.Message(MessageHud.MessageType.Center, "$msg_bedincorrectowner"); return false; }
        if (IsCurrent())
        {
            if (!CheckExposure(player)) return false;
            // Lying down here checks only the roof. Valheim also wants a fire near the bed before
            // the player may sleep.
            human.AttachStart(m_spawnPoint ? m_spawnPoint : transform, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return false;
        }
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Gameplay.Localize("$piece_bed");
    public string GetHoverText() => GetHoverName() + (GetOwner() == 0 ? "\n$piece_bed_unclaimed" : "\n" + GetOwnerName());
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    float m_lastSitTime = -10f;

    /// <summary>Sits the player on the attach point unless someone else already sits there.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human is not Player player || !m_attachPoint) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance + 1f) return false;
        if (Time.time - m_lastSitTime < 2f) return false;
        if (Player.GetAllPlayers().Any(p => p && p != player && p.GetAttachPoint() == m_attachPoint))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return false;
        }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        m_lastSitTime = Time.time;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + "\n[$KEY_Use] $piece_use");
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
        {
            m_nview.GetZDO().Set("fuel", m_startFuel);
            m_nview.GetZDO().Set("lastTime", Gameplay.Now);
        }
        m_nview.Register("AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateFireplace), 0f, 1f);
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? Mathf.Max(0f, m_nview.GetZDO().GetFloat("fuel")) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    /// <summary>The owner burns fuel for the time passed since the last update.</summary>
    void UpdateFireplace()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            long now = Gameplay.Now, last = zdo.GetLong("lastTime", now);
            zdo.Set("lastTime", now);
            if (!m_infiniteFuel && m_secPerFuel > 0f)
                zdo.Set("fuel", Mathf.Max(0f, GetFuel() - (float)TimeSpan.FromTicks(now - last).TotalSeconds / m_secPerFuel));
        }
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }

    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
        m_fuelAddedEffects?.Create(transform.position, transform.rotation, null);
        UpdateFireplace();
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || !m_fuelItem) return false;
        ItemDrop.ItemData fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        return UseItem(user, fuel);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_fuelItem || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || !m_nview || !m_nview.IsValid()) return false;
        if (GetFuel() > m_maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("AddFuel");
        return true;
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[$KEY_Use] $piece_use");
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    [Serializable] public class ItemMessage { public ItemDrop m_item; public string m_message = ""; }
    [Serializable] public class MoveObjectParameters { public Transform m_object; public Vector3 m_offset; }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new();
    public List<ItemMessage> m_incompatibleItems = new();
    public ItemDrop m_overCookedItem;
    public EffectList m_addEffect = new(), m_doneEffect = new(), m_overcookedEffect = new(), m_pickEffector = new();
    public List<MoveObjectParameters> m_moveObjectParameters = new();
    public Transform[] m_slots = Array.Empty<Transform>();
    public ParticleSystem[] m_donePS = Array.Empty<ParticleSystem>(), m_burntPS = Array.Empty<ParticleSystem>();
    public Transform[] m_fireCheckPoints = Array.Empty<Transform>();
    public Transform m_spawnPoint;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 0.25f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("AddItem", RPC_AddItem);
        m_nview.Register<int>("RemoveDoneItem", RPC_RemoveDoneItem);
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    int SlotCount => Mathf.Max(1, m_slots.Length);
    public string GetSlot(int slot) => m_nview.GetZDO().GetString("slot" + slot);
    float GetSlotTime(int slot) => m_nview.GetZDO().GetFloat("slot" + slot + "_time");
    void SetSlot(int slot, string item, float time) { m_nview.GetZDO().Set("slot" + slot, item); m_nview.GetZDO().Set("slot" + slot + "_time", time); }

    ItemConversion FromConversion(string prefab) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == prefab);
    ItemConversion ToConversion(string prefab) => m_conversion.FirstOrDefault(c => c.m_to && c.m_to.gameObject.name == prefab);
    bool IsDone(string prefab) => ToConversion(prefab) != null || m_overCookedItem && prefab == m_overCookedItem.gameObject.name;

    public bool IsFireLit()
    {
        if (!m_requireFire) return true;
        if (m_fireCheckPoints.Length == 0) return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius);
        foreach (Transform point in m_fireCheckPoints)
            if (point && EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning, m_fireCheckRadius)) return true;
        return false;
    }

    /// <summary>Over a lit fire, raw items cook into their result and cooked items left on burn.</summary>
    void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = Gameplay.Now, last = zdo.GetLong("lastTime", now);
        zdo.Set("lastTime", now);
        if (!IsFireLit()) return;
        float dt = (float)TimeSpan.FromTicks(now - last).TotalSeconds;
        for (int i = 0; i < SlotCount; i++)
        {
            string item = GetSlot(i);
            if (item.Length == 0 || m_overCookedItem && item == m_overCookedItem.gameObject.name) continue;
            float time = GetSlotTime(i) + dt;
            ItemConversion raw = FromConversion(item), cooked = ToConversion(item);
            if (raw != null && time >= raw.m_cookTime) { SetSlot(i, raw.m_to.gameObject.name, 0f); m_doneEffect?.Create(SlotPosition(i), Quaternion.identity); }
            else if (raw == null && cooked != null && m_overCookedItem && time >= cooked.m_cookTime) { SetSlot(i, m_overCookedItem.gameObject.name, 0f); m_overcookedEffect?.Create(SlotPosition(i), Quaternion.identity); }
            else SetSlot(i, item, time);
        }
    }

    Vector3 SlotPosition(int slot) => slot < m_slots.Length && m_slots[slot] ? m_slots[slot].position : transform.position;

    void RPC_AddItem(long sender, string prefab)
    {
        if (!m_nview.IsOwner() || FromConversion(prefab) == null) return;
        for (int i = 0; i < SlotCount; i++)
            if (GetSlot(i).Length == 0) { SetSlot(i, prefab, 0f); m_addEffect?.Create(SlotPosition(i), Quaternion.identity); return; }
    }

    void RPC_RemoveDoneItem(long sender, int slot)
    {
        if (!m_nview.IsOwner() || slot < 0 || slot >= SlotCount) return;
        string item = GetSlot(slot);
        if (!IsDone(item)) return;
        SetSlot(slot, "", 0f);
        m_pickEffector?.Create(SlotPosition(slot), Quaternion.identity);
        Gameplay.Drop(Gameplay.ItemPrefab(item), 1, m_spawnPoint ? m_spawnPoint.position : transform.position + Vector3.up);
    }

    /// <summary>Takes off a finished item, or else puts on the first cookable item carried.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        for (int i = 0; i < SlotCount; i++)
            if (IsDone(GetSlot(i))) { m_nview.InvokeRPC("RemoveDoneItem", i); return true; }
        ItemDrop.ItemData raw = user.GetInventory().GetAllItems().FirstOrDefault(item => Conversion(item) != null);
        if (raw == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        return UseItem(user, raw);
    }

    ItemConversion Conversion(ItemDrop.ItemData item) => item == null ? null : m_conversion.FirstOrDefault(c => c.m_from && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        ItemMessage refused = m_incompatibleItems.FirstOrDefault(m => m.m_item && item != null && m.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (refused != null) { user.Message(MessageHud.MessageType.Center, refused.m_message); return false; }
        ItemConversion conversion = Conversion(item);
        if (conversion == null) { user.Message(MessageHud.MessageType.Center, "$msg_cantcook"); return false; }
        if (!Enumerable.Range(0, SlotCount).Any(i => GetSlot(i).Length == 0)) { user.Message(MessageHud.MessageType.Center, "$msg_nocookroom"); return false; }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("AddItem", conversion.m_from.gameObject.name);
        return true;
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + "\n[$KEY_Use] $piece_cstand_cook");
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed, m_checkGuardStone = true;
    public GameObject m_doorObject;
    public EffectList m_openEffects = new(), m_closeEffects = new(), m_lockedEffects = new();
    ZNetView m_nview;
    Quaternion m_closedRotation;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_doorObject) m_closedRotation = m_doorObject.transform.localRotation;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public int GetState() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("state") : 0;
    public bool IsOpen() => GetState() != 0;

    void Update()
    {
        if (m_doorObject && m_nview && m_nview.IsValid())
            m_doorObject.transform.localRotation = Quaternion.RotateTowards(m_doorObject.transform.localRotation,
                m_closedRotation * Quaternion.Euler(0f, GetState() * 90f, 0f), Time.deltaTime * 180f);
    }

    /// <summary>Opens away from the user, or closes an open door.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (m_keyItem && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name))
        {
            m_lockedEffects?.Create(transform.position, transform.rotation);
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name);
            return true;
        }
        if (IsOpen() && m_canNotBeClosed) return false;
        bool forward = Vector3.Dot(transform.forward, (character.transform.position - transform.position).normalized) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }
    void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = GetState() == 0 ? (forward ? 1 : -1) : 0;
        m_nview.GetZDO().Set("state", state);
        (state == 0 ? m_closeEffects : m_openEffects)?.Create(transform.position, transform.rotation);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + "\n[$KEY_Use] " + (IsOpen() ? "$piece_door_close" : "$piece_door_open"));
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f, m_tapDelay = 1.5f;
    public GameObject m_fermentingObject, m_readyObject, m_topObject;
    public EffectList m_addedEffects = new(), m_tapEffects = new(), m_spawnEffects = new();
    public Transform m_roofCheckPoint, m_outputPoint;
    public List<ItemConversion> m_conversion = new();
    ZNetView m_nview;
    string m_delayedTapItem = "";

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("AddItem", RPC_AddItem);
        m_nview.Register("Tap", RPC_Tap);
        InvokeRepeating(nameof(SlowUpdate), 0f, 1f);
    }

    public string GetContent() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("Content") : "";
    bool Exposed() => m_roofCheckPoint && !Gameplay.Covered(m_roofCheckPoint.position);
    double Fermented() => TimeSpan.FromTicks(Gameplay.Now - m_nview.GetZDO().GetLong("StartTime")).TotalSeconds;

    public Status GetStatus()
    {
        if (GetContent().Length == 0) return Status.Empty;
        if (Fermented() >= m_fermentationDuration) return Status.Ready;
        return Exposed() ? Status.Exposed : Status.Fermenting;
    }

    ItemConversion GetConversion(string prefab) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == prefab);

    /// <summary>Fermenting needs cover: while exposed the owner restarts the timer.</summary>
    void SlowUpdate()
    {
        if (!m_nview.IsValid()) return;
        Status status = GetStatus();
        if (status == Status.Exposed && m_nview.IsOwner()) m_nview.GetZDO().Set("StartTime", Gameplay.Now);
        if (m_fermentingObject) m_fermentingObject.SetActive(status == Status.Fermenting);
        if (m_readyObject) m_readyObject.SetActive(status == Status.Ready);
        if (m_topObject) m_topObject.SetActive(status != Status.Empty);
    }

    void RPC_AddItem(long sender, string prefab)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetConversion(prefab) == null) return;
        m_nview.GetZDO().Set("Content", prefab);
        m_nview.GetZDO().Set("StartTime", Gameplay.Now);
        m_addedEffects?.Create(transform.position, transform.rotation);
    }

    void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        m_delayedTapItem = GetContent();
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
        m_tapEffects?.Create(transform.position, transform.rotation);
        Invoke(nameof(DelayedTap), m_tapDelay);
    }

    /// <summary>Pours the finished brew out of the tap.</summary>
    void DelayedTap()
    {
        ItemConversion conversion = GetConversion(m_delayedTapItem);
        m_delayedTapItem = "";
        if (conversion == null || !conversion.m_to) return;
        Vector3 at = m_outputPoint ? m_outputPoint.position : transform.position + Vector3.up;
        m_spawnEffects?.Create(at, Quaternion.identity);
        for (int i = 0; i < conversion.m_producedItems; i++) Gameplay.Drop(conversion.m_to.gameObject, 1, at);
    }

    /// <summary>Drops the unfermented ingredient and empties the barrel.</summary>
    void DropAllItems()
    {
        string content = GetContent();
        if (content.Length == 0) return;
        Gameplay.Drop(Gameplay.ItemPrefab(content), 1, transform.position + Vector3.up);
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        switch (GetStatus())
        {
            case Status.Ready: m_nview.InvokeRPC("Tap"); return true;
            case Status.Empty:
                ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(i => Conversion(i) != null);
                if (item != null) return UseItem(user, item);
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            default: return false;
        }
    }

    ItemConversion Conversion(ItemDrop.ItemData item) => item == null ? null : m_conversion.FirstOrDefault(c => c.m_from && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (GetStatus() != Status.Empty) { user.Message(MessageHud.MessageType.Center, "$msg_itemnotneeded"); return false; }
        ItemConversion conversion = Conversion(item);
        if (conversion == null) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddhere"); return false; }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("AddItem", conversion.m_from.gameObject.name);
        return true;
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + " ( " + GetStatus() + " )\n[$KEY_Use] $piece_use");
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum OrientationType { Horizontal, Vertical, Standing }
    public string m_name = "";
    public Transform m_attachOther, m_dropSpawnPoint;
    public List<ItemDrop> m_supportedItems = new();
    public bool m_autoAttach, m_canBeRemoved = true;
    public OrientationType m_orientationType;
    public float m_hoverOffset;
    public EffectList m_effects = new(), m_destroyEffects = new();
    ZNetView m_nview;
    ItemDrop.ItemData m_queuedItem;
    Humanoid m_queuedUser;
    GameObject m_visualItem;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("DropItem", RPC_DropItem);
        InvokeRepeating(nameof(UpdateVisual), 0f, 0.5f);
    }

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString("item").Length > 0;
    public string GetAttachedItem() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("item") : "";

    bool CanAttach(ItemDrop.ItemData item) =>
        item?.m_dropPrefab && (m_supportedItems.Count == 0 || m_supportedItems.Any(s => s && s.m_itemData.m_shared.m_name == item.m_shared.m_name));

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || HaveAttachment() || !CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return false;
        }
        m_queuedItem = item;
        m_queuedUser = user;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        UpdateAttach();
        return true;
    }

    /// <summary>The owner moves the queued item from the user's inventory onto the stand and counts the offering.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttach()
    {
        if (m_queuedItem == null || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ItemDrop.ItemData item = m_queuedItem;
        Humanoid user = m_queuedUser;
        m_queuedItem = null;
        m_queuedUser = null;
        if (!user || !user.GetInventory().ContainsItem(item) || HaveAttachment()) return;
        user.UnequipItem(item);
        if (!user.GetInventory().RemoveOneItem(item)) return;
        m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
        m_effects?.Create(transform.position, transform.rotation);
        // A stand restricted to certain items is an altar: each offering counts as a boss defeated.
        if (m_supportedItems.Count > 0 && Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.BossesKilled, 1f, false);
        UpdateVisual();
    }

    void RPC_DropItem(long sender)
    {
        if (!m_nview.IsOwner() || !HaveAttachment() || !m_canBeRemoved) return;
        string item = GetAttachedItem();
        m_nview.GetZDO().Set("item", "");
        Gameplay.Drop(Gameplay.ItemPrefab(item), 1, m_dropSpawnPoint ? m_dropSpawnPoint.position : transform.position + Vector3.up);
        m_destroyEffects?.Create(transform.position, transform.rotation);
        UpdateVisual();
    }

    void UpdateVisual()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        string item = GetAttachedItem();
        if (m_visualItem && (item.Length == 0 || m_visualItem.name != item)) { Destroy(m_visualItem); m_visualItem = null; }
        if (item.Length == 0 || m_visualItem) return;
        m_visualItem = new GameObject(item);
        m_visualItem.transform.SetParent(m_attachOther ? m_attachOther : transform, false);
    }

    /// <summary>Takes the item off, or attaches the first fitting carried item when the stand auto-attaches.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (HaveAttachment())
        {
            if (!m_canBeRemoved) return false;
            m_nview.InvokeRPC("DropItem");
            return true;
        }
        if (!m_autoAttach) return false;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(CanAttach);
        return item != null && UseItem(user, item);
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + (HaveAttachment() ? "\n[$KEY_Use] $piece_itemstand_take" : "\n[$KEY_Use] $piece_itemstand_attach"));
}

public class BossStone : MonoBehaviour
{
    public string m_name = "";
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
    public EffectList m_activateStep1 = new(), m_activateStep2 = new(), m_activateStep3 = new();
    public MeshRenderer m_mesh;
    public int m_emissiveMaterialIndex;
    public Color m_activeEmissiveColor = Color.white;

    /// <summary>
    /// Only the effect object follows the stand here, and the three activation effect lists and the
    /// emissive colour are never used. Valheim plays the activation steps and lights up the stone.
    /// </summary>
    void Start() { if (m_itemStand) InvokeRepeating(nameof(UpdateVisual), 0f, 1f); }
    void UpdateVisual() { if (m_activeEffect && m_itemStand) m_activeEffect.SetActive(m_itemStand.HaveAttachment()); }
}

/// <summary>A lever or button that forwards its use to a callback.</summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;
    public string m_name = "", m_hoverText = "";
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_hoverText);
}

/// <summary>Portal: links to the other portal with the same tag and moves a player there.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public float m_activationRange = 5f, m_exitDistance = 1f;
    public Transform m_proximityRoot;
    public Color m_colorTargetfound = Color.white;
    public MeshRenderer m_model;
    public EffectList m_connected = new();
    /// <summary>
    /// This flag is never read. Teleport moves any player whatever they carry, whereas Valheim
    /// refuses a player holding items that may not pass through portals, such as ore, unless the
    /// portal allows all items.
    /// </summary>
    public bool m_allowAllItems;
    static readonly List<TeleportWorld> s_portals = new();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        s_portals.Add(this);
        m_nview.Register<string>("SetTag", (_, tag) => { if (m_nview.IsOwner()) m_nview.GetZDO().Set("tag", tag); });
    }
    void OnDestroy() => s_portals.Remove(this);

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : "";
    public void SetText(string text) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("SetTag", text); }
    public TeleportWorld GetTarget() => GetText().Length == 0 ? null : s_portals.FirstOrDefault(p => p && p != this && p.GetText() == GetText());
    public bool HaveTarget() => GetTarget();

    public bool Teleport(Player player)
    {
        TeleportWorld target = GetTarget();
        if (!target || !player) return false;
        player.transform.SetPositionAndRotation(target.transform.position + target.transform.forward * target.m_exitDistance, target.transform.rotation);
        return true;
    }
    /// <summary>
    /// Using the portal here only reports whether guard-stone access is granted. In Valheim it
    /// opens a prompt where the player types the portal's tag.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold && PrivateArea.CheckAccess(transform.position, 0f, true, false);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => "$piece_portal";
    public string GetHoverText() => Gameplay.Localize("$piece_portal_tag: \"" + GetText() + "\"" + (HaveTarget() ? " $piece_portal_connected" : ""));
}

/// <summary>Map table: players write their explored map to it and read the shared map from it.</summary>
public class MapTable : MonoBehaviour
{
    public string m_name = "$piece_maptable";
    public Switch m_readSwitch, m_writeSwitch;
    public EffectList m_writeEffects = new();
    ZNetView m_nview;

    void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_readSwitch) m_readSwitch.m_onUse = OnRead;
        if (m_writeSwitch) m_writeSwitch.m_onUse = OnWrite;
    }

    const string Explored = "explored";
    static IEnumerable<string> Areas(string data) => data.Split(',', StringSplitOptions.RemoveEmptyEntries);

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || user is not Player player || !m_nview || !m_nview.IsValid()) return false;
        // The map is kept here as comma-joined area names in the player's custom data. Valheim
        // writes the explored minimap itself to the table.
        player.m_customData.TryGetValue(Explored, out string mine);
        string shared = string.Join(",", Areas(m_nview.GetZDO().GetString("data")).Union(Areas(mine ?? "")));
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("data", shared);
        m_writeEffects.Create(transform.position, transform.rotation);
        player.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || user is not Player player || !m_nview || !m_nview.IsValid()) return false;
        player.m_customData.TryGetValue(Explored, out string mine);
        player.m_customData[Explored] = string.Join(",", Areas(mine ?? "").Union(Areas(m_nview.GetZDO().GetString("data"))));
        player.Message(MessageHud.MessageType.Center, "$msg_mapsynced");
        return true;
    }
}

/// <summary>Runestone: reading it teaches the player its text.</summary>
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class RandomRuneText { public string m_topic = "", m_label = "", m_text = ""; }
    public string m_name = "Rune stone", m_topic = "", m_label = "", m_text = "", m_locationName = "", m_pinName = "";
    public List<RandomRuneText> m_randomTexts = new();
    public bool m_showMap;
    static readonly System.Random s_random = new();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player) return false;
        RandomRuneText text = m_randomTexts.Count > 0 ? m_randomTexts[s_random.Next(m_randomTexts.Count)] : new RandomRuneText { m_topic = m_topic, m_label = m_label, m_text = m_text };
        player.AddKnownText(text.m_label.Length > 0 ? text.m_label : text.m_topic, text.m_text);
        player.Message(MessageHud.MessageType.Center, text.m_topic + "\n" + text.m_text);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Gameplay.Localize(m_name + "\n[$KEY_Use] $piece_rune_read");
}

/// <summary>
/// This stub only holds a prefab and a respawn time and never spawns anything. Valheim's spawner
/// creates its creature and spawns it again after the respawn time.
/// </summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || m_nview.GetZDO().GetBool("picked")) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        // Once set, the picked flag is never cleared in this stub and nothing hides the picked
        // part. Valheim's pickables hide what was taken, and many regrow after a respawn time.
        m_nview.GetZDO().Set("picked", true);
        if (!character.GetInventory().AddItem(m_itemPrefab, m_amount)) Gameplay.Drop(m_itemPrefab, m_amount, transform.position + Vector3.up * 0.2f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : "";
    public string GetHoverText() => Gameplay.Localize(GetHoverName() + "\n[$KEY_Use] $inventory_pickup");
}
