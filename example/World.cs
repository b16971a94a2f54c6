// The host's part, shared by the example and the tests: the plug-in created as the chainloader does, and a
// small stand-in world of blank placeholder prefabs (a server, a scene, items, terrain, a player with a hammer
// and the HUD), built in the order the game builds it.
using System;
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;

/// <summary>
/// Builds a small placeholder world once per process, together with the plug-in component, and
/// keeps the pieces the example and tests share in static fields. Start creates items before the
/// object database and the database before the network scene, because the scene's prefab settings
/// look items up in the database, and activating the scene is the step that lets the plug-in
/// register its catalogue. Every placeholder prefab is parented under one inactive holder, so the
/// prefabs stay inactive in the hierarchy, as prefabs are. Join can add further players later, and
/// each one joined becomes the local player.
/// </summary>
public static class World
{
    /// <summary>
    /// Also acts as the once-only guard in Start: Unity's bool conversion of a component is false
    /// while it is null or destroyed.
    /// </summary>
    public static WorldcraftPlugin Plugin;
    public static ZNet Server;
    public static Player Player;
    public static ItemDrop Hammer;
    /// <summary>
    /// Inactive parent of every placeholder. Start must set it before the first call to Prefab,
    /// which parents each new object under it.
    /// </summary>
    static Transform prefabs;

    /// <summary>Materials the catalogue costs name, and what the player carries of each.</summary>
    public static readonly string[] Materials = { "Wood", "LeatherScraps", "Stone", "Iron", "Copper" };

    /// <summary>Food, drink and trophy the fixtures' templates name; players carry none of them.</summary>
    public static readonly string[] Provisions = { "RawMeat", "CookedMeat", "MeadBaseTasty", "MeadTasty", "TrophyEikthyr" };

    /// <summary>The plug-in and the world, built once per process.</summary>
    public static void Start()
    {
        // A second call returns without rebuilding, so every test in the process shares the first
        // world and its first player.
        if (Plugin) return;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<WorldcraftPlugin>();
        var holder = new GameObject("_Prefabs");
        // Deactivating the holder before any child is added keeps each placeholder inactive from
        // the start.
        holder.SetActive(false);
        prefabs = holder.transform;

        Hammer = Prefab("Hammer").AddComponent<ItemDrop>();
        // The hammer's piece table is a component on the hammer's own object, and at this point it
        // holds only the repair piece.
        Hammer.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_hammer", m_itemType = ItemDrop.ItemData.ItemType.Tool,
            m_buildPieces = Hammer.gameObject.AddComponent<PieceTable>() };
        var repair = Prefab("piece_repair").AddComponent<Piece>();
        repair.m_name = "$piece_repair";
        repair.m_repairPiece = true;
        Hammer.m_itemData.m_shared.m_buildPieces.m_pieces.Add(repair.gameObject);
        var items = new List<GameObject> { Hammer.gameObject };
        foreach (var name in Materials.Concat(Provisions))
        {
            var item = Prefab(name).AddComponent<ItemDrop>();
            // Shared names are lowercased from the prefab name, e.g. "Wood" gives "$item_wood".
            // Only MeadTasty is a consumable; every other item is a material with a stack size of
            // 50, the amount Join gives of each material.
            item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = 50,
                m_itemType = name == "MeadTasty" ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material };
            items.Add(item.gameObject);
        }
        var db = new GameObject("_ObjectDB");
        // With the object inactive, the database's Awake waits until activation, when its item
        // list is already filled in.
        db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items = items;
        db.SetActive(true);

        Server = new GameObject("_ZNet").AddComponent<ZNet>();
        var scene = new GameObject("_NetScene");
        // Same order as the database: the prefab list is assigned while the scene is inactive, so
        // it is in place when the scene wakes.
        scene.SetActive(false);
        // ScenePrefabs looks items up through ObjectDB.instance, so the database has to be
        // activated first.
        scene.AddComponent<ZNetScene>().m_prefabs = ScenePrefabs();
        // Activation runs ZNetScene.Awake, which the plug-in patches to register the catalogue.
        scene.SetActive(true);
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("Terrain").AddComponent<Heightmap>().m_width = 512f;
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        new GameObject("_MessageHud").AddComponent<MessageHud>();
        new GameObject("_Hud").AddComponent<Hud>();
        // Join needs ObjectDB.instance and Hammer, both of which are set by this point.
        Player = Join("Player", 1);
    }

    /// <summary>A player of this session, made local, carrying a stack of each material and the equipped hammer.</summary>
    public static Player Join(string name, long id)
    {
        // ZNetView comes before Player in the type list, so the view exists when the player
        // component is added.
        var player = new GameObject(name, typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.SetPlayerID(id, name);
        // Each call replaces the local player, so after several joins the last one joined is
        // local.
        Player.m_localPlayer = player;
        foreach (var material in Materials) player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(material), 50);
        player.GetInventory().AddItem(Hammer.gameObject, 1);
        // The hammer is found by its shared name "$item_hammer", not by its prefab name.
        player.EquipItem(player.GetInventory().GetItem("$item_hammer"));
        return player;
    }

    /// <summary>Places an instance of a scene prefab, as the game's spawning does.</summary>
    public static GameObject Spawn(string name, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), position, Quaternion.identity);

    /// <summary>A blank placeholder: a named inactive prefab with a box mesh and collider.</summary>
    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabs, false);
        // Bounds centred at y 0.5 with size one make the box span heights 0 to 1, so it stands on
        // its pivot; the collider centre matches, and Unity's default box size is one.
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
        prefab.AddComponent<MeshRenderer>();
        prefab.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
        return prefab;
    }

    /// <summary>
    /// A placeholder with a ZNetView first, then the listed components in the order given.
    /// </summary>
    static GameObject Networked(string name, params Type[] components)
    {
        var prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    static GameObject Station(string name)
    {
        var prefab = Networked(name, typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
        // The piece and the crafting station share one name, "$" plus the prefab name, e.g.
        // "$forge".
        prefab.GetComponent<CraftingStation>().m_name = prefab.GetComponent<Piece>().m_name = "$" + name;
        return prefab;
    }

    /// <summary>Every prefab the catalogue rows and its fixtures name.</summary>
    static List<GameObject> ScenePrefabs()
    {
        var forge = Station("forge");
        // The extension points at this same forge object, which is also the one placed in the
        // list, so extension and station match.
        var bellows = Networked("forge_ext1", typeof(Piece), typeof(StationExtension));
        bellows.GetComponent<StationExtension>().m_craftingStation = forge.GetComponent<CraftingStation>();
        bellows.GetComponent<Piece>().m_name = "$piece_forge_ext1";
        var list = new List<GameObject> { Station("piece_workbench"), Station("piece_stonecutter"), Station("piece_preptable"), forge, bellows,
            Networked("wood_wall", typeof(Piece), typeof(WearNTear)), Networked("stone_wall_2x1", typeof(Piece), typeof(WearNTear)),
            Networked("fire_pit", typeof(Piece), typeof(Fireplace)), Networked("piece_cookingstation", typeof(Piece), typeof(CookingStation)),
            Networked("fermenter", typeof(Piece), typeof(Fermenter)), Networked("piece_cartographytable", typeof(Piece), typeof(MapTable)),
            Networked("portal_wood", typeof(Piece), typeof(TeleportWorld)), Networked("portal_stone", typeof(Piece), typeof(TeleportWorld)),
            Networked("bed", typeof(Piece), typeof(Bed)), Networked("bed02", typeof(Piece), typeof(Bed)),
            Networked("ashwood_bed", typeof(Piece), typeof(Bed)), Networked("hildir_divan1", typeof(Piece), typeof(Chair)),
            Networked("piece_chest_wood", typeof(Piece), typeof(Container)), Networked("piece_maypole", typeof(Piece)),
            Networked("piece_chest_warderobe", typeof(Piece), typeof(Container)) };
        // Bare props that carry only a ZNetView, used as source models for the fixtures to copy.
        foreach (var source in new[] { "prop_bench", "prop_fire_pit", "prop_tankard", "prop_piece_cookingstation", "prop_wood_door",
            "prop_chest", "prop_preptable", "prop_forge_ext1", "ruin_wall", "dvergrprops_barrel", "dvergr_lantern", "hildir_wagon",
            "hildir_maptable", "goblin_totem", "portal_ring", "runestone_meadows", "BossStone_Eikthyr", "piece_maypole_prop", "ice_wall" })
            list.Add(Networked(source));
        // The templates' settings and the native parts of the sources that the fixtures copy.
        GameObject Get(string name) => list.First(p => p.name == name);
        ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
        // Children are made with FixtureBuilder.Child, the same helper the fixtures use to reach
        // them.
        GameObject Child(GameObject parent, string name) => FixtureBuilder.Child(parent.transform, name).gameObject;
        Get("fire_pit").GetComponent<Fireplace>().m_fuelItem = Item("Wood");
        var grill = Get("piece_cookingstation").GetComponent<CookingStation>();
        grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat") });
        // With fire not required, the grill cooks whether or not a fire pit burns near it.
        grill.m_requireFire = false;
        Get("fermenter").GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseTasty"), m_to = Item("MeadTasty") });
        // The totem's container sits on a child named "chest", not on the root.
        Child(Get("goblin_totem"), "chest").AddComponent<Container>();
        var rune = Get("runestone_meadows").AddComponent<RuneStone>();
        (rune.m_topic, rune.m_label, rune.m_text) = ("Meadows", "meadows", "Blank placeholder text");
        var memorial = Get("BossStone_Eikthyr").AddComponent<BossStone>();
        // The memorial reuses the placeholder's own renderer as its mesh.
        memorial.m_mesh = memorial.GetComponent<MeshRenderer>();
        memorial.m_activeEffect = Child(memorial.gameObject, "glow");
        memorial.m_itemStand = Child(memorial.gameObject, "itemstand").AddComponent<ItemStand>();
        memorial.m_itemStand.m_attachOther = Child(memorial.m_itemStand.gameObject, "attach").transform;
        memorial.m_itemStand.m_dropSpawnPoint = Child(memorial.m_itemStand.gameObject, "drop").transform;
        // The stand accepts only the Eikthyr trophy.
        memorial.m_itemStand.m_supportedItems.Add(Item("TrophyEikthyr"));
        return list;
    }
}
