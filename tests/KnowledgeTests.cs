using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class KnowledgeTests
{
    static Piece Entry(string id) => Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == id);

    [Fact]
    public void BossKillAndLocationUnlockTheirOwnPieces()
    {
        World.Start();
        var player = World.Player;
        var table = World.Hammer.m_itemData.m_shared.m_buildPieces;
        var bench = Entry("viking_bench");
        var wall = Entry("stone_block");
        var circle = new GameObject("StoneCircle1").AddComponent<Location>();
        circle.transform.position = new Vector3(500f, 0f, 500f);
        try
        {
            Engine.Run(1);
            WorldcraftPlugin.Refresh();
            Assert.DoesNotContain(bench, table.m_availablePieces);
            WorldcraftPlugin.ShowAll.Value = true;
            Assert.Contains(bench, table.m_availablePieces);
            Assert.Equal("Defeat Eikthyr", Knowledge.LockText(player, bench, Catalogue.Pieces[bench]));
            WorldcraftPlugin.ShowAll.Value = false;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_RegisterKill", "$enemy_eikthyr", 1);
            Assert.Contains(bench, table.m_availablePieces);
            Assert.DoesNotContain(wall, table.m_availablePieces);
            circle.transform.position = player.transform.position;
            Engine.Run(70);
            Assert.Contains(wall, table.m_availablePieces);
        }
        finally
        {
            WorldcraftPlugin.ShowAll.Value = false;
            Object.Destroy(circle.gameObject);
            player.m_customData.Remove("zfwc.discovered.eikthyr");
            player.m_customData.Remove("zfwc.discovered.circle");
            WorldcraftPlugin.Refresh();
        }
    }

    [Fact]
    public void GatesIgnoreUnknownNamesAndAMissingPlayer()
    {
        World.Start();
        var player = World.Player;
        Player.m_localPlayer = null;
        try
        {
            Knowledge.Credit(1, "$enemy_eikthyr");
            Assert.False(Knowledge.HasGate(player, "eikthyr"));
        }
        finally { Player.m_localPlayer = player; }
        Knowledge.Credit(0, "$enemy_troll");
        Knowledge.Credit(42, "$enemy_troll");
        Assert.DoesNotContain(player.m_customData.Keys, k => k.StartsWith("zfwc.discovered."));
        Knowledge.Credit(0, "$enemy_dvergr_mage");
        try { Assert.True(Knowledge.HasGate(player, "dvergr")); }
        finally { player.m_customData.Remove("zfwc.discovered.dvergr"); }
    }
}
