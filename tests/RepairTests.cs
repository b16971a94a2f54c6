/*
 * Checks that one click with the repair tool restores the block it aims at, and restores that
 * block's connected neighbours only while MassRepair is on. A block placed away from the row stays
 * damaged with either setting. The same steps run once with the setting on and once with it off.
 * The finally block then resets the setting and the tool selection, and destroys the spawned
 * objects, so later tests do not see them.
 */
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class RepairTests
{
    [Fact]
    public void OneRepairMendsTheConnectedBuildOnlyWithMassRepairOn()
    {
        World.Start();
        var player = World.Player;
        var table = player.GetBuildTool();
        var station = World.Spawn("piece_stonecutter", new Vector3(-3f, 0f, 3f));
        // The three blocks sit one unit apart at x = 2, 3 and 4 and form a connected row. far sits
        // at (0, 0, 4), away from that row.
        var blocks = new[] { 2f, 3f, 4f }.Select(x => World.Spawn("ZFWC_stone_block", new Vector3(x, 0f, 0f)).GetComponent<Piece>()).ToArray();
        var far = World.Spawn("ZFWC_stone_block", new Vector3(0f, 0f, 4f)).GetComponent<Piece>();
        try
        {
            // Every block, far included, gets the player as creator, so only position separates
            // far from the row.
            foreach (var block in blocks.Append(far)) block.SetCreator(player.GetPlayerID());
            // Selects the first piece on the build table flagged as a repair piece. SetSelected
            // must succeed, or the clicks below would test nothing.
            Assert.True(table.SetSelected(table.m_pieces.Select(o => o.GetComponent<Piece>()).First(p => p.m_repairPiece)));
            foreach (var on in new[] { true, false })
            {
                WorldcraftPlugin.MassRepair.Value = on;
                foreach (var block in blocks.Append(far)) block.GetComponent<WearNTear>().ApplyDamage(30f);
                // Aims from head height, 1.6 above the player, at a point 0.5 above blocks[0], so
                // the click lands on that block.
                GameCamera.instance.Aim(player.transform.position + Vector3.up * 1.6f, blocks[0].transform.position + Vector3.up * 0.5f);
                // The first frame applies the aim before the press, and the second frame processes
                // the click.
                Engine.Frame();
                Input.Press(KeyCode.Mouse0);
                Engine.Frame();
                Input.Release(KeyCode.Mouse0);
                Assert.Equal(1f, blocks[0].GetComponent<WearNTear>().GetHealthPercentage());
                // With on true, both other row blocks must be at full health; with on false,
                // neither may be.
                Assert.All(blocks.Skip(1), b => Assert.Equal(on, b.GetComponent<WearNTear>().GetHealthPercentage() == 1f));
                Assert.True(far.GetComponent<WearNTear>().GetHealthPercentage() < 1f);
                // Every block goes back to full health, so the next pass starts from the same
                // state before its damage.
                foreach (var block in blocks.Append(far)) block.GetComponent<WearNTear>().Repair();
            }
        }
        finally
        {
            WorldcraftPlugin.MassRepair.Value = false;
            table.SetSelected(null);
            foreach (var o in blocks.Append(far).Select(b => b.gameObject).Append(station)) Object.Destroy(o);
            Engine.Frame();
        }
    }
}
