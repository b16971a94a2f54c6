/*
 * Check the refunds for dismantled pieces. A placed catalogue piece stores what was paid in a
 * receipt on its ZDO and refunds that even after the cost changes. Pieces without a receipt refund
 * a legacy cost once, and foreign or unlisted pieces refund their design cost or the game's drop.
 * Run wraps each test with the player, the catalogue bench and a cleanup list. Afterwards it
 * restores the bench's 4-wood cost and the station rule, takes back wood gained, and gathers
 * cloned drops for the placement tests' Clear.
 */
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class ReceiptsTests
{
    static readonly Vector3 Target = new(3f, 0f, 0f);

    /// <summary>
    /// Sums the stacks of drops whose name starts with the item and that lie within 3 units of
    /// Target, so drops elsewhere are not counted.
    /// </summary>
    static int Dropped(string item) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => d.name.StartsWith(item) && Vector3.Distance(d.transform.position, Target) < 3f).Sum(d => d.m_itemData.m_stack);

    /// <summary>Aims at the piece and dismantles it with the hammer's remove button.</summary>
    static void Remove(Player player, Piece piece)
    {
        // Aims half a unit above the piece's base and clicks the middle mouse button, one frame
        // down and one frame up.
        GameCamera.instance.Aim(player.transform.position + Vector3.up * 1.6f, piece.transform.position + Vector3.up * 0.5f);
        Input.Press(KeyCode.Mouse2);
        Engine.Frame();
        Input.Release(KeyCode.Mouse2);
        Engine.Frame();
    }

    /// <summary>Runs a receipt test in the world, then takes back the wood it gained and clears what it made and dropped.</summary>
    static void Run(System.Action<Player, Piece, List<GameObject>> test)
    {
        World.Start();
        var player = World.Player;
        var bench = Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == "viking_bench");
        var made = new List<GameObject>();
        // Wood held at the start. The finally block removes only the surplus above this.
        int wood = player.GetInventory().CountItems("$item_wood");
        try { test(player, bench, made); }
        finally
        {
            // The cost is put back to 4 because the refund test raises it to 9 on the shared
            // catalogue prefab.
            bench.m_resources[0].m_amount = 4;
            WorldcraftPlugin.RequireStation.Value = true;
            player.GetInventory().RemoveItem("$item_wood", player.GetInventory().CountItems("$item_wood") - wood);
            // Root-level "(Clone)" drops are added to made, so Clear destroys them with the rest.
            made.AddRange(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null && d.name.Contains("(Clone)")).Select(d => d.gameObject));
            PlacementRulesTests.Clear(player, bench, made);
        }
    }

    /// <summary>Spawns the prefab at the target as a piece another player built, with no receipt.</summary>
    static Piece Foreign(string prefab, List<GameObject> made)
    {
        var piece = World.Spawn(prefab, Target).GetComponent<Piece>();
        made.Add(piece.gameObject);
        // Creator 99 marks the piece as built by someone other than the local player.
        piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 99L);
        return piece;
    }

    [Fact]
    public void RemovingAPieceRefundsWhatWasPaidEvenAfterTheCostChanges() => Run((player, bench, made) =>
    {
        made.Add(PlacementRulesTests.Ready(player, bench));
        WorldcraftPlugin.RequireStation.Value = false;
        int wood = player.GetInventory().CountItems("$item_wood");
        var placed = PlacementRulesTests.Click(player, Target).Single();
        made.Add(placed.gameObject);
        // Placing deducts 4 wood and records "Wood:4" under BuildReceipts.Key.
        Assert.Equal(wood - 4, player.GetInventory().CountItems("$item_wood"));
        Assert.Equal("Wood:4", placed.GetComponent<ZNetView>().GetZDO().GetString(BuildReceipts.Key));
        // Raising the cost to 9 afterwards does not change the refund: removal drops the 4 on the
        // receipt.
        bench.m_resources[0].m_amount = 9;
        Remove(player, placed);
        Assert.False(placed);
        Assert.Equal(4, Dropped("Wood"));
    });

    [Fact]
    public void PiecesWithoutAReceiptRefundTheirLegacyCostOnce() => Run((player, bench, made) =>
    {
        var legacy = Foreign("ZFWC_viking_bench", made);
        // The legacy refund is 2 wood. The second DropResources adds nothing, so the total stays
        // at 2.
        legacy.DropResources();
        Assert.Equal(2, Dropped("Wood"));
        legacy.DropResources();
        Assert.Equal(2, Dropped("Wood"));
    });

    [Fact]
    public void TheHammerDismantlesOwnBuildsAwayFromTheStationButWorldPiecesOnlyBesideIt() => Run((player, bench, made) =>
    {
        made.Add(PlacementRulesTests.Ready(player, bench));
        var station = World.Spawn("piece_workbench", new Vector3(-3f, 0f, 0f));
        made.Add(station);
        var placed = PlacementRulesTests.Click(player, Target).Single();
        // With the workbench destroyed and a frame run, the player's own bench is still dismantled
        // and refunds its 4 wood.
        Object.Destroy(station);
        Engine.Frame();
        Remove(player, placed);
        Assert.False(placed);
        Assert.Equal(4, Dropped("Wood"));
        // A catalogue piece the world spawned has no creator: the game's own rules and drop apply.
        var spawned = World.Spawn("ZFWC_viking_bench", Target).GetComponent<Piece>();
        made.Add(spawned.gameObject);
        // Without a station, the world-spawned bench survives removal and the missing-station
        // message shows.
        Remove(player, spawned);
        Assert.True(spawned);
        Assert.Equal(Localization.instance.Localize("$msg_missingstation"), MessageHud.instance.LastMessage);
        made.Add(World.Spawn("piece_workbench", new Vector3(-3f, 0f, 0f)));
        // Beside a new workbench it is removed, and its drop adds 1 wood to the 4 already lying
        // there, giving 5.
        Remove(player, spawned);
        Assert.False(spawned);
        Assert.Equal(4 + 1, Dropped("Wood"));
    });

    [Fact]
    public void ForeignAndUnlistedPiecesRefundTheirDesignCostOrTheGamesDrop() => Run((player, bench, made) =>
    {
        // Another player's bed with no receipt and no legacy row gives back the design's cost.
        var bed = Foreign("ZFWC_viking_bed", made);
        // The design cost here comes to 8 wood and 2 leather scraps.
        bed.DropResources();
        Assert.Equal(8, Dropped("Wood"));
        Assert.Equal(2, Dropped("LeatherScraps"));
        // A piece outside the catalogue keeps the game's drop.
        var wall = Foreign("wood_wall", made);
        // Giving the wall a recoverable 3-stone requirement shows that its drop follows
        // m_resources, the game's own rule.
        wall.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 3, m_recover = true } };
        wall.DropResources();
        Assert.Equal(3, Dropped("Stone"));
    });
}
