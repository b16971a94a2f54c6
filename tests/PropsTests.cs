/*
 * Exercise the working parts of catalogue props through their FixturePort children, as the player
 * uses them: beds and wagon berths, seats, doors, chests, the totem and memorial, fires, grills,
 * tankards, casks, the map table, portals and runestones. Every test goes through Run. Run starts
 * the world and forces the functional props option on. Afterwards it restores the option, detaches
 * and recentres the player, removes up to 50 of each provision and of wood, then gives 50 wood and
 * destroys everything in made plus every loose drop. Place, Roof, Model and Build add what they
 * create to made, so this cleanup finds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class PropsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this list starts empty every time.
    /// </summary>
    readonly List<GameObject> made = new();

    /// <summary>Places a catalogue piece as a built one, and runs a frame so its fixtures start.</summary>
    GameObject Place(string id, Vector3 position)
    {
        var piece = World.Spawn(Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == id).name, position);
        // Setting the creator to the local player makes the spawned piece count as one the player
        // built.
        piece.GetComponent<Piece>().SetCreator(World.Player.GetPlayerID());
        made.Add(piece);
        Engine.Frame();
        return piece;
    }

    /// <summary>A roof over the point, so beds and casks count as sheltered.</summary>
    void Roof(Vector3 point)
    {
        // The collider is a thin 8 by 8 plate on the piece layer, 4 units above the point. It
        // covers a bed or cask centred below it.
        var roof = new GameObject("Roof") { layer = LayerMask.NameToLayer("piece") };
        roof.transform.position = point + Vector3.up * 4f;
        roof.AddComponent<BoxCollider>().size = new Vector3(8f, 0.2f, 8f);
        made.Add(roof);
    }

    /// <summary>The player aims at the part and uses it, as the game calls the hovered interactable.</summary>
    static bool Use(FixturePort port, Component at = null, bool alt = false)
    {
        // The camera aims at the given component, or at the port itself when none is given. A port
        // with several targets resolves by what is hovered, as with a map table's two switches or
        // a chest and bed on one part. The result is whatever Interact returns.
        GameCamera.instance.Aim(World.Player.transform.position + Vector3.up * 1.6f, (at ?? port).transform.position);
        return port.Interact(World.Player, false, alt);
    }

    /// <summary>
    /// First throws when no FixturePort child has that name.
    /// </summary>
    static FixturePort Port(GameObject piece, string child) => piece.GetComponentsInChildren<FixturePort>().First(p => p.name == child);

    /// <summary>
    /// Counts by the lowercased item token, so "RawMeat" is counted as $item_rawmeat.
    /// </summary>
    static int Count(string item) => World.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

    /// <summary>
    /// Only root-level drops whose drop prefab has that name are returned, so items parented under
    /// a piece are left out.
    /// </summary>
    static IEnumerable<ItemDrop> Drops(string item) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => d.transform.parent == null && d.m_itemData.m_dropPrefab.name == item);

    /// <summary>An inactive source model made here, with a box mesh on a named child.</summary>
    GameObject Model(string name, string child)
    {
        // The source stays inactive, so components a test adds to it, such as a Bed or Container,
        // do not start on the source itself.
        var source = new GameObject(name);
        source.SetActive(false);
        made.Add(source);
        var part = FixtureBuilder.Child(source.transform, child).gameObject;
        // The mesh bounds span -0.5..0.5 in x and 0..1 in y around the child's origin, which is
        // what the lamp test's position arithmetic builds on.
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
        part.AddComponent<MeshRenderer>();
        return source;
    }

    /// <summary>A template built from a source as Catalogue.Register builds a row, and one placed copy of it.</summary>
    GameObject Build(string id, string family, Piece.UsageTagFlags tags, GameObject source)
    {
        // Replica.Create builds a template from the design, a one-wood requirement and the
        // workbench station. The tests use the copy placed at (0, 0, 3), and the frame lets its
        // fixtures start.
        var template = Replica.Create(new Design { Id = id, Child = "", Family = family, Tags = tags, Station = "piece_workbench",
                Source = source.name, Cost = new[] { new KeyValuePair<string, int>("Wood", 1) } }, source,
            new[] { new Piece.Requirement { m_resItem = Catalogue.Named("Wood").GetComponent<ItemDrop>(), m_amount = 1 } },
            Catalogue.Named("piece_workbench").GetComponent<CraftingStation>());
        made.Add(template);
        var piece = UnityEngine.Object.Instantiate(template, new Vector3(0f, 0f, 3f), Quaternion.identity);
        made.Add(piece);
        Engine.Frame();
        return piece;
    }

    void Run(Action test)
    {
        World.Start();
        var player = World.Player;
        // The option's prior value is kept, so a test that turns it off mid-way still leaves it as
        // it found it.
        var functional = WorldcraftPlugin.FunctionalProps.Value;
        WorldcraftPlugin.FunctionalProps.Value = true;
        try { test(); }
        finally
        {
            WorldcraftPlugin.FunctionalProps.Value = functional;
            // The player is detached from any bed or seat and moved back to the origin before the
            // inventory is reset.
            player.AttachStop();
            player.transform.position = Vector3.zero;
            foreach (var name in World.Provisions) player.GetInventory().RemoveItem("$item_" + name.ToLowerInvariant(), 50);
            player.GetInventory().RemoveItem("$item_wood", 50);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            foreach (var o in made) if (o) UnityEngine.Object.Destroy(o);
            // Drops left by grills, casks and chests are destroyed along with the listed objects.
            // The final frame lets the destroys take effect.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null)) UnityEngine.Object.Destroy(drop.gameObject);
            Engine.Frame();
        }
    }

    [Fact]
    public void BedsAndWagonBerthsAreClaimedAndSeatsSeatThePlayer() => Run(() =>
    {
        var player = World.Player;
        var profile = Game.instance.GetPlayerProfile();
        var bed = Place("viking_bed", new Vector3(0f, 0f, 1.5f));
        var berth = bed.GetComponentInChildren<WorldBerth>();
        var port = Port(bed, "Visual");
        // Without a roof the bed refuses: Use returns false, no owner is set and the need-roof
        // message shows.
        Assert.False(Use(port));
        Assert.Equal(0L, berth.Owner);
        Assert.Equal("$msg_bedneedroof", MessageHud.instance.LastMessage);
        // With a roof, the first use claims the berth for the player and moves the profile's
        // custom spawn point to the berth.
        Roof(bed.transform.position);
        Use(port);
        Assert.Equal(player.GetPlayerID(), berth.Owner);
        Assert.Equal(berth.transform.position, profile.GetCustomSpawnPoint());
        // A second use, now that the player owns the berth, attaches the player to it.
        Use(port);
        Assert.Equal(berth.transform, player.GetAttachPoint());
        player.AttachStop();

        var wagon = Place("hildir_wagon", new Vector3(0f, 0f, -6f));
        // Claiming the wagon's second door bed puts the spawn point at the matching side step, not
        // at the berth.
        Use(Port(wagon, "Bed at the door 2"));
        var exit = wagon.GetComponentsInChildren<Transform>().First(t => t.name == "Side step 2");
        Assert.Equal(exit.position, profile.GetCustomSpawnPoint());

        var bench = Place("viking_bench", new Vector3(1f, 0f, 0f));
        var seat = bench.GetComponentsInChildren<Chair>().First();
        // The bench's first Chair seats the player at its attach point through the FixturePort
        // beneath it.
        Assert.True(Use(seat.GetComponentsInChildren<FixturePort>().First()));
        Assert.Equal(seat.m_attachPoint, player.GetAttachPoint());
    });

    [Fact]
    public void BerthClaimKeepsTheFirstClaimantAndNeedsTheOption() => Run(() =>
    {
        var bed = Place("viking_bed", new Vector3(0f, 0f, 1.5f));
        Roof(bed.transform.position);
        var berth = bed.GetComponentInChildren<WorldBerth>();
        // A second player with ID 7 is made so there is a competing claimant.
        var other = new GameObject("Other", typeof(Player)).GetComponent<Player>();
        made.Add(other.gameObject);
        other.SetPlayerID(7, "Other");
        // With the option off, a direct Request leaves the berth unowned, and using the bed does
        // nothing.
        WorldcraftPlugin.FunctionalProps.Value = false;
        berth.Request(berth.GetComponent<Bed>(), World.Player);
        Assert.Equal(0L, berth.Owner);
        Assert.False(Use(Port(bed, "Visual")));
        WorldcraftPlugin.FunctionalProps.Value = true;
        // With the option on, the first claimant keeps the berth, and the local player's later
        // Request does not replace ID 7.
        berth.Request(berth.GetComponent<Bed>(), other);
        berth.Request(berth.GetComponent<Bed>(), World.Player);
        Assert.Equal(7L, berth.Owner);
    });

    [Fact]
    public void DoorsOpenChestsStoreAndTheMemorialShowsItsTrophy() => Run(() =>
    {
        var player = World.Player;
        var door = Place("viking_door", new Vector3(2f, 0f, 0f)).GetComponent<ReplicaDoor>();
        // The door opens on interact. After 30 frames its panel's rotation from identity equals 92
        // degrees to one decimal place.
        Assert.True(door.Interact(player, false, false));
        Engine.Run(30);
        Assert.Equal(92f, Quaternion.Angle(Quaternion.identity, door.Panel.localRotation), 1);

        var chest = Place("viking_chest", new Vector3(-2f, 0f, 0f)).GetComponent<Container>();
        // Using the wood stack on the chest stores all of it. The expected 50 relies on the player
        // holding exactly 50 wood at that point.
        Assert.True(chest.UseItem(player, player.GetInventory().GetItem("$item_wood")));
        Assert.Equal(50, chest.GetInventory().CountItems("$item_wood"));
        var totem = Place("fuling_totem", new Vector3(0f, 0f, 3f));
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 1);
        // The totem's chest part takes raw meat through its port's UseItem, leaving one item in
        // the totem's Container.
        Assert.True(Port(totem, "chest").UseItem(player, player.GetInventory().GetItem("$item_rawmeat")));
        Assert.Equal(1, totem.GetComponentInChildren<Container>().GetInventory().NrOfItems());

        // The bosses-killed stat is read before the trophy is hung. With the option off, the
        // memorial still takes the trophy and the stat is unchanged.
        var stats = Game.instance.GetPlayerProfile().m_playerStats[0].m_stats;
        float bosses = stats.GetValueOrDefault(PlayerStatType.BossesKilled);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyEikthyr"), 1);
        WorldcraftPlugin.FunctionalProps.Value = false;
        var memorial = Place("bossstone_eikthyr", new Vector3(0f, 0f, -3f));
        Assert.True(Use(Port(memorial, "Visual")));
        Assert.True(memorial.GetComponent<ItemStand>().HaveAttachment());
        Assert.Equal(bosses, stats.GetValueOrDefault(PlayerStatType.BossesKilled));
    });

    [Fact]
    public void FiresBurnFuelGrillsCookTankardsServeAndCasksFerment() => Run(() =>
    {
        var player = World.Player;
        var pit = Place("viking_firepit", new Vector3(2f, 0f, 0f));
        var fire = pit.GetComponentInChildren<WorldFire>();
        // Alt-use adds one wood and lights the fire. Plain use then puts it out without giving the
        // wood back.
        var wood = Count("Wood");
        Assert.True(Use(Port(pit, "Visual"), alt: true));
        Assert.True(fire.Lit);
        Assert.Equal(wood - 1, Count("Wood"));
        Assert.True(Use(Port(pit, "Visual")));
        Assert.False(fire.Lit);
        // The loop adds MaxFuel - 1 more, so MaxFuel wood is spent in total. With MaxFuel 10, ten
        // wood are gone and the eleventh alt-use is refused with the can't-add-more message.
        for (var i = 1; i < fire.MaxFuel; i++) Assert.True(Use(Port(pit, "Visual"), alt: true));
        Assert.False(Use(Port(pit, "Visual"), alt: true));
        Assert.Equal("$msg_cantaddmore", MessageHud.instance.LastMessage);
        Assert.Equal(wood - fire.MaxFuel, Count("Wood"));

        var grill = Place("viking_cookingstation", new Vector3(-2f, 0f, 0f));
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 1);
        // Plain use puts the meat on the grill. After 12 one-second steps it is cooked, and using
        // again drops exactly one cooked meat.
        Assert.True(Use(Port(grill, "Visual")));
        Assert.Equal(0, Count("RawMeat"));
        Engine.Run(12, 1f);
        Assert.True(Use(Port(grill, "Visual")));
        Assert.Single(Drops("CookedMeat"));

        var tankard = Place("viking_tankard", new Vector3(0f, 0f, 2f));
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 1);
        // The tankard takes the mead out of the inventory.
        Assert.True(Use(Port(tankard, "Visual")));
        Assert.Equal(0, Count("MeadTasty"));

        var cask = Place("dvergrprops_barrel", new Vector3(0f, 0f, -3f));
        var fermenter = cask.GetComponent<Fermenter>();
        Roof(cask.transform.position);
        // Two tasty mead are written into the cask's items field as a saved 3 by 2 inventory. The
        // first alt-use drops them, and a second alt-use has nothing left to give.
        var legacy = new Inventory("", null, 3, 2);
        legacy.AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 2);
        var package = new ZPackage();
        legacy.Save(package);
        cask.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, package.GetArray());
        Assert.True(Use(Port(cask, "Visual"), alt: true));
        Assert.False(Use(Port(cask, "Visual"), alt: true));
        Assert.Equal(2, Drops("MeadTasty").Sum(d => d.m_itemData.m_stack));
        // Mead base goes in by plain use, and three 1000-second steps bring the fermenter to
        // Ready. Tapping it drops mead, raising the dropped total from 2 to 6, so the batch yields
        // 4.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadBaseTasty"), 1);
        Assert.True(Use(Port(cask, "Visual")));
        Engine.Run(3, 1000f);
        Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
        Assert.True(Use(Port(cask, "Visual")));
        Engine.Run(3, 1f);
        Assert.Equal(6, Drops("MeadTasty").Sum(d => d.m_itemData.m_stack));
    });

    [Fact]
    public void MapTablePortalAndRunestoneWork() => Run(() =>
    {
        var player = World.Player;
        var table = Place("hildir_maptable", new Vector3(0f, 0f, 3f));
        var map = table.GetComponent<MapTable>();
        player.m_customData["explored"] = "a1";
        // Writing with "a1" explored, then reading after the value changed to "b2", merges the two
        // as "b2,a1". Aiming at each switch picks write or read.
        Use(Port(table, "Visual"), map.m_writeSwitch);
        player.m_customData["explored"] = "b2";
        Use(Port(table, "Visual"), map.m_readSwitch);
        Assert.Equal("b2,a1", player.m_customData["explored"]);

        var ring = Place("portal_ring", new Vector3(3f, 0f, 0f));
        var far = Place("portal_ring", new Vector3(40f, 0f, 0f));
        // Both rings are tagged "home" and so linked. Teleporting from the near ring puts the
        // player at x = 40, compared to whole units.
        Assert.True(Use(Port(ring, "Visual")));
        ring.GetComponent<TeleportWorld>().SetText("home");
        far.GetComponent<TeleportWorld>().SetText("home");
        Assert.True(ring.GetComponent<TeleportWorld>().Teleport(player));
        Assert.Equal(40f, player.transform.position.x, 0);

        // The player is brought back from the far ring before the runestone is placed.
        player.transform.position = Vector3.zero;
        var stone = Place("runestone_meadows", new Vector3(-3f, 0f, 0f));
        // Reading the runestone adds "meadows" to the player's known texts.
        Assert.True(Use(Port(stone, "Visual")));
        Assert.True(player.HaveKnownText("meadows"));
    });

    [Fact]
    public void WithTheOptionOffPropsStayDecoration() => Run(() =>
    {
        var player = World.Player;
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 1);
        var pit = Place("viking_firepit", new Vector3(2f, 0f, 0f));
        var tankard = Place("viking_tankard", new Vector3(0f, 0f, 2f));
        var bench = Place("viking_bench", new Vector3(-1f, 0f, 0f));
        // Wood is counted before the option is turned off, so the refused uses can be shown to
        // cost nothing.
        var wood = Count("Wood");
        WorldcraftPlugin.FunctionalProps.Value = false;
        Assert.False(Use(Port(pit, "Visual")));
        Assert.False(Use(Port(tankard, "Visual")));
        Assert.Equal(wood, Count("Wood"));
        Assert.Equal(1, Count("MeadTasty"));
        Assert.False(pit.GetComponentInChildren<WorldFire>().Lit);
        // A piece named as a seat routes its seats always, so the bench still seats.
        Assert.True(Use(bench.GetComponentsInChildren<Chair>().First().GetComponentInChildren<FixturePort>()));
    });

    [Fact]
    public void AFulingChestBesideABedLeavesTheBedInReach() => Run(() =>
    {
        // The model's goblin_bed child carries both a Bed and a Container, so one FixturePort
        // serves both.
        var source = Model("fuling_hut", "goblin_bed");
        var part = source.transform.Find("goblin_bed").gameObject;
        part.AddComponent<Bed>();
        part.AddComponent<Container>();
        var hut = Build("fuling_hut", "fuling", Piece.UsageTagFlags.Decorative, source);
        Roof(hut.transform.position);
        var port = Port(hut, "goblin_bed");
        // Aiming at the container opens the chest, and aiming at the berth on the same port still
        // claims the bed, so the chest does not hide the bed.
        Assert.True(Use(port, port.GetComponentInChildren<Container>()));
        var berth = hut.GetComponentInChildren<WorldBerth>();
        Use(port, berth);
        Assert.Equal(World.Player.GetPlayerID(), berth.Owner);
    });

    [Fact]
    public void AnAddedLightSitsOnAReanchoredScaledModel() => Run(() =>
    {
        // The source is scaled by 2 and its glass child sits at x = 3, which gives the placed
        // model the extent given below.
        var source = Model("lamp", "glass");
        source.transform.localScale = Vector3.one * 2f;
        source.transform.Find("glass").localPosition = new Vector3(3f, 0f, 0f);
        var lamp = Build("lamp", "viking", Piece.UsageTagFlags.Lit, source);
        // Single throws unless the Lit tag led Build to add exactly one child named Light.
        var light = lamp.GetComponentsInChildren<Light>().Single(l => l.name == "Light");
        // The model spans 5..7 on x and 0..2 on y, and is moved onto its anchor at (6, 0, 0).
        Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), lamp.transform.InverseTransformPoint(light.transform.position)) < 0.001f);
    });
}
