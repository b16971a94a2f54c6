/*
 * Checks that the hammer's build table lists a catalogue piece only once the local player has met
 * that piece's gate. Gates are met by boss kills reported through the RPC_RegisterKill routed
 * call, by standing near a location, by entering a biome, or by a maypole the world spawned. Each
 * test steps the world with Engine.Run(70) before checking the table. Each finally block removes
 * the kill stats and the "zfwc.discovered.<gate>" markers in the player's custom data, so later
 * tests start with the pieces locked again.
 */
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class KnowledgeTests
{
    /// <summary>
    /// First throws if no catalogue entry carries the gate, so a renamed gate fails the test here.
    /// </summary>
    static Piece Gated(string gate) => Catalogue.Entries.First(p => Catalogue.Pieces[p].Gate == gate);
    static PieceTable Table => World.Hammer.m_itemData.m_shared.m_buildPieces;

    [Fact]
    public void BossKillAndLocationUnlockTheirPiecesOnTheHammer()
    {
        World.Start();
        var player = World.Player;
        var bench = Gated("eikthyr");
        var block = Gated("circle");
        var enemies = Game.instance.GetPlayerProfile().m_playerStats[0].m_enemyStats[0];
        var stats = Game.instance.GetPlayerProfile().m_playerStats[0].m_stats;
        GameObject circle = null;
        try
        {
            Engine.Run(70);
            Assert.DoesNotContain(bench, Table.m_availablePieces);
            Assert.DoesNotContain(block, Table.m_availablePieces);

            // ShowAll lists locked pieces too, and selecting one shows its lock reason in the
            // description.
            WorldcraftPlugin.ShowAll.Value = true;
            Assert.Contains(bench, Table.m_availablePieces);
            player.SetSelectedPiece(bench);
            Engine.Frame();
            Assert.Contains("Locked · Defeat Eikthyr", Hud.instance.m_pieceDescription.text);
            player.SetSelectedPiece(null);
            WorldcraftPlugin.ShowAll.Value = false;
            Assert.DoesNotContain(bench, Table.m_availablePieces);

            // Boss number 1 makes the stub Game count the kill and also bump BossesKilled. This
            // must unlock the bench both in the flat list and in its category, but not the circle
            // piece.
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_RegisterKill", "$enemy_eikthyr", 1);
            Engine.Run(70);
            Assert.Contains(bench, Table.m_availablePieces);
            Assert.Contains(bench, Table.GetAvailablePieces((int)bench.m_category));
            Assert.DoesNotContain(block, Table.m_availablePieces);

            // The stub location has a default exterior radius of 20, so one placed at the player's
            // position contains the player.
            circle = new GameObject("StoneCircle3");
            circle.transform.position = player.transform.position;
            circle.AddComponent<Location>();
            Engine.Run(70);
            Assert.Contains(block, Table.m_availablePieces);
        }
        finally
        {
            WorldcraftPlugin.ShowAll.Value = false;
            player.SetSelectedPiece(null);
            if (circle) Object.Destroy(circle);
            enemies.Remove("$enemy_eikthyr");
            stats.Remove(PlayerStatType.BossesKilled);
            player.m_customData.Remove("zfwc.discovered.eikthyr");
            player.m_customData.Remove("zfwc.discovered.circle");
            Engine.Run(70);
        }
    }

    [Fact]
    public void DvergrKillsNorthAndWorldMaypoleGateTheirPieces()
    {
        World.Start();
        var player = World.Player;
        var start = player.transform.position;
        // The heightmap is 64 wide by default and centred at x = 2000, so moving the player there
        // puts them in the deep north.
        var north = new GameObject("North").AddComponent<Heightmap>();
        north.m_biome = Heightmap.Biome.DeepNorth;
        north.transform.position = new Vector3(2000f, 0f, 0f);
        GameObject built = null, generated = null;
        try
        {
            // A dvergr mage kill with boss number 0 grants the gate at once, with no frames run.
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_RegisterKill", "$enemy_dvergr_mage", 0);
            Assert.True(Knowledge.HasGate(player, "dvergr"));
            Assert.Contains(Gated("dvergr"), Table.m_availablePieces);

            player.transform.position = north.transform.position;
            // A maypole given a creator through SetCreator must not count. A second one spawned
            // without a creator does.
            built = World.Spawn("piece_maypole", north.transform.position + Vector3.right);
            built.GetComponent<Piece>().SetCreator(7);
            Engine.Run(70);
            Assert.Contains(Gated("northvisit"), Table.m_availablePieces);
            Assert.DoesNotContain(Gated("maypole"), Table.m_availablePieces);
            generated = World.Spawn("piece_maypole", north.transform.position + Vector3.left);
            Engine.Run(70);
            Assert.Contains(Gated("maypole"), Table.m_availablePieces);
        }
        finally
        {
            player.transform.position = start;
            Object.Destroy(north.gameObject);
            if (built) Object.Destroy(built);
            if (generated) Object.Destroy(generated);
            foreach (var gate in new[] { "dvergr", "northvisit", "maypole" }) player.m_customData.Remove("zfwc.discovered." + gate);
            Game.instance.GetPlayerProfile().m_playerStats[0].m_enemyStats[0].Remove("$enemy_dvergr_mage");
            Engine.Run(70);
        }
    }

    [Fact]
    public void PastVictoriesCountOnceAndUnknownKillsOrNoPlayerRecordNothing()
    {
        World.Start();
        var player = World.Player;
        var other = new GameObject("Returning", typeof(Player)).GetComponent<Player>();
        var enemies = Game.instance.GetPlayerProfile().m_playerStats[0].m_enemyStats[0];
        var bench = Gated("eikthyr");
        int markers = player.m_customData.Count;
        try
        {
            other.AddUniqueKey("defeated_gdking");
            enemies["$enemy_bonemass"] = 1f;
            // The first poll picks up the elder gate from the unique key and the bonemass gate
            // from profile stats. The second poll finds nothing new.
            Assert.True(Knowledge.Poll(other));
            Assert.True(Knowledge.HasGate(other, "elder") && Knowledge.HasGate(other, "bonemass"));
            Assert.False(Knowledge.HasGate(other, "eikthyr"));
            Assert.False(Knowledge.Poll(other));
            // With neither condition met, the lock text names the boss first, then a discovery.
            Assert.StartsWith("Defeat Eikthyr · Discover ", Knowledge.LockText(other, bench, Catalogue.Pieces[bench]));

            // Troll kills, even with a boss number, must add no markers to the local player.
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_RegisterKill", "$enemy_troll", 0);
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_RegisterKill", "$enemy_troll", 99);
            Assert.Equal(markers, player.m_customData.Count);

            // With no local player, an Eikthyr kill records no gate, and restoring the player
            // afterwards does not bring one back.
            Player.m_localPlayer = null;
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_RegisterKill", "$enemy_eikthyr", 1);
            Engine.Run(70);
            Assert.False(Knowledge.CanSelect(Player.m_localPlayer, bench));
            Player.m_localPlayer = player;
            Assert.False(Knowledge.HasGate(player, "eikthyr"));
        }
        finally
        {
            Player.m_localPlayer = player;
            Object.Destroy(other.gameObject);
            enemies.Remove("$enemy_bonemass");
            enemies.Remove("$enemy_eikthyr");
            Game.instance.GetPlayerProfile().m_playerStats[0].m_stats.Remove(PlayerStatType.BossesKilled);
            player.m_customData.Remove("zfwc.discovered.eikthyr");
            player.m_customData.Remove("zfwc.discovered.bonemass");
            Engine.Run(70);
        }
    }
}
