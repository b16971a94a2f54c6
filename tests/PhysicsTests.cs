/*
 * Checks that a lone stone block set in the air with the player as its creator keeps full health
 * while structural physics is off, and wears or falls once it is on. The option is restored and
 * the block removed even when an assertion fails.
 */
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class PhysicsTests
{
    [Fact]
    public void UnsupportedPieceWearsOnlyWithStructuralPhysicsOn()
    {
        World.Start();
        var off = World.Spawn("ZFWC_stone_block", new Vector3(40f, 10f, 0f)).GetComponent<Piece>();
        off.SetCreator(World.Player.GetPlayerID());
        try
        {
            WorldcraftPlugin.StructuralPhysics.Value = false;
            Engine.Run(150, 1f / 30f);
            Assert.True(off);
            Assert.Equal(1f, off.GetComponent<WearNTear>().GetHealthPercentage());
            WorldcraftPlugin.StructuralPhysics.Value = true;
            Engine.Run(150, 1f / 30f);
            // This passes if the block was destroyed, which Unity's bool conversion reports as
            // false, or if its health has dropped below full.
            Assert.False(off && off.GetComponent<WearNTear>().GetHealthPercentage() == 1f);
        }
        finally
        {
            WorldcraftPlugin.StructuralPhysics.Value = true;
            if (off) Object.Destroy(off.gameObject);
            Engine.Frame();
        }
    }
}
