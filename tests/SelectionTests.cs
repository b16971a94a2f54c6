/*
 * Drives selection, moving and removal through simulated input. Alt with left-click adds a piece
 * to the selection, and holding right-click at a point starts a preview that follows the aim.
 * Releasing Alt places the move, and middle-click with Alt removes the selection. Run wraps each
 * test: it adds flat ground and a stonecutter and turns on the move and remove settings with a 0.5
 * second hold. Afterwards it releases keys, clears the selection, restores the settings and
 * destroys every tracked object and loose item drop.
 */
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class SelectionTests
{
    /// <summary>
    /// Static and shared by all tests. The assembly-level CollectionBehavior in StartTests turns
    /// off parallel runs, so two tests never fill it at once.
    /// </summary>
    static readonly List<GameObject> spawned = new();

    static Piece Block(Vector3 pos)
    {
        // The block is tracked for cleanup and gets the player as creator.
        var go = World.Spawn("ZFWC_stone_block", pos);
        spawned.Add(go);
        var piece = go.GetComponent<Piece>();
        piece.SetCreator(World.Player.GetPlayerID());
        // A piece built before receipts: removal refunds its legacy cost.
        go.GetComponent<ZNetView>().GetZDO().Set(BuildReceipts.Key, "");
        return piece;
    }

    /// <summary>
    /// Puts the camera 3 above and 1 back along negative z from the target, looking straight at it.
    /// </summary>
    static void Aim(Vector3 target) => GameCamera.instance.Aim(target + new Vector3(0f, 3f, -1f), target);

    /// <summary>
    /// Press and release each get their own frame, so the game sees a frame with the key down and
    /// then a frame with it up.
    /// </summary>
    static void Tap(KeyCode key) { Input.Press(key); Engine.Frame(); Input.Release(key); Engine.Frame(); }

    /// <summary>Alt-clicks each piece, then holds the move key at from and lets the preview follow to to, Alt still held.</summary>
    static void Preview(Vector3 from, Vector3 to, params Piece[] pieces)
    {
        Input.Press(KeyCode.LeftAlt);
        foreach (var piece in pieces) { Aim(piece.transform.position + Vector3.up * 0.5f); Tap(KeyCode.Mouse0); }
        Aim(from);
        Input.Press(KeyCode.Mouse1);
        // 40 frames of 0.05 seconds each make 2 seconds of holding, well past the 0.5 second
        // MoveHoldSeconds that Run sets.
        Engine.Run(40, 0.05f);
        Input.Release(KeyCode.Mouse1);
        // With the key up, the preview still follows the aim, so one frame aimed at to carries it
        // there.
        Aim(to);
        Engine.Frame();
    }

    /// <summary>Previews the move from from to to and places it by letting go of Alt.</summary>
    static void SelectAndMove(Vector3 from, Vector3 to, params Piece[] pieces)
    {
        Preview(from, to, pieces);
        Input.Release(KeyCode.LeftAlt);
        Engine.Frame();
    }

    static void Run(System.Action test)
    {
        World.Start();
        // A 100 by 100 box on the terrain layer, centred at y = -0.5 with height 1, so its top
        // face lies at y = 0 and gives aim rays ground to hit.
        var ground = new GameObject("Test ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(100f, 1f, 100f);
        spawned.Add(ground);
        spawned.Add(World.Spawn("piece_stonecutter", new Vector3(-3f, 0f, 0f)));
        // The hold time is saved so finally can put it back; the two bool settings are simply
        // reset to false.
        var hold = WorldcraftPlugin.MoveHoldSeconds.Value;
        WorldcraftPlugin.MovePieces.Value = WorldcraftPlugin.RemoveSelection.Value = true;
        WorldcraftPlugin.MoveHoldSeconds.Value = 0.5f;
        try { test(); }
        finally
        {
            // Releases every key a test may hold, so a failed assertion does not leave input down
            // for the next test.
            foreach (var key in new[] { KeyCode.LeftAlt, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Escape }) Input.Release(key);
            BuildSelection.Clear();
            Engine.Frame();
            WorldcraftPlugin.MovePieces.Value = WorldcraftPlugin.RemoveSelection.Value = false;
            WorldcraftPlugin.MoveHoldSeconds.Value = hold;
            foreach (var go in spawned) if (go) Object.Destroy(go);
            // Destroys item drops that have no parent, such as the refunds that removal leaves.
            foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null)) Object.Destroy(drop.gameObject);
            spawned.Clear();
            Engine.Frame();
        }
    }

    [Fact]
    public void SelectedPiecesMoveWithThePreviewAndAreRemovedWithRefunds()
    {
        Run(() =>
        {
            Piece a = Block(new Vector3(2f, 0f, 0f)), b = Block(new Vector3(2f, 0f, 1.5f));
            // Moving from (3, 0, -2) to (4, 0, -2) is one unit along x, so both blocks go from x =
            // 2 to x = 3 and keep their z.
            SelectAndMove(new Vector3(3f, 0f, -2f), new Vector3(4f, 0f, -2f), a, b);
            Assert.Equal(true, SelectionActions.LastResult);
            Assert.Equal(new Vector3(3f, 0f, 0f), a.transform.position);
            Assert.Equal(new Vector3(3f, 0f, 1.5f), b.transform.position);
            // b's stored network position must match at once; a's is checked only after five more
            // frames.
            Assert.Equal(new Vector3(3f, 0f, 1.5f), b.GetComponent<ZNetView>().GetZDO().GetPosition());
            Engine.Run(5);
            Assert.Equal(new Vector3(3f, 0f, 0f), a.GetComponent<ZNetView>().GetZDO().GetPosition());

            Input.Press(KeyCode.LeftAlt);
            foreach (var piece in new[] { a, b }) { Aim(piece.transform.position + Vector3.up * 0.5f); Tap(KeyCode.Mouse0); }
            Tap(KeyCode.Mouse2);
            // Unity treats a destroyed object as false, so a || b being false means both blocks
            // are gone.
            Assert.False(a || b);
            var refund = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null).Sum(d => d.m_itemData.m_stack);
            // Each block refunds its bundled legacy cost, Stone:3 and Wood:1.
            Assert.Equal(8, refund);
        });
    }

    [Fact]
    public void MovedPieceSnapsOntoANeighboursSnapPoint()
    {
        Run(() =>
        {
            Piece a = Block(new Vector3(2f, 0f, 0f));
            Block(new Vector3(5f, 0f, 0f));
            // Asked 1.8 to the right, a's right corners come 0.2 short of the neighbour's left corners and snap onto them.
            SelectAndMove(new Vector3(3f, 0f, -2f), new Vector3(4.8f, 0f, -2f), a);
            Assert.Equal(true, SelectionActions.LastResult);
            // a ends at x = 4 rather than the asked 3.8, in its transform and in its ZDO.
            Assert.Equal(new Vector3(4f, 0f, 0f), a.transform.position);
            Assert.Equal(new Vector3(4f, 0f, 0f), a.GetComponent<ZNetView>().GetZDO().GetPosition());
        });
    }

    [Fact]
    public void RuleOffOrForeignWardMovesAndRemovesNothing()
    {
        Run(() =>
        {
            var start = new Vector3(2f, 0f, 0f);
            Piece a = Block(start);
            Preview(new Vector3(3f, 0f, -2f), new Vector3(4f, 0f, -2f), a);
            // Turning MovePieces off in the middle of a preview must end the move, so releasing
            // Alt afterwards places nothing.
            WorldcraftPlugin.MovePieces.Value = false;
            Engine.Frame();
            Assert.False(BuildSelection.Moving);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
            Assert.Equal(start, a.transform.position);
            WorldcraftPlugin.MovePieces.Value = true;
            // With RemoveSelection off, middle-click with Alt held must leave a in place.
            WorldcraftPlugin.RemoveSelection.Value = false;
            Input.Press(KeyCode.LeftAlt);
            Aim(new Vector3(3f, 0f, -2f));
            Tap(KeyCode.Mouse2);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(a);
            WorldcraftPlugin.RemoveSelection.Value = true;
            // Drops the selection left over from the earlier clicks before the ward part begins.
            BuildSelection.Clear();

            // A ward at a's position whose creator is 99 rather than the player.
            var ward = new GameObject("Ward", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
            spawned.Add(ward);
            ward.transform.position = start;
            ward.GetComponent<Piece>().SetCreator(99);
            // Reset to null, so the false asserted next can only come from this move.
            SelectionActions.LastResult = null;
            SelectAndMove(new Vector3(3f, 0f, -2f), new Vector3(4f, 0f, -2f), a);
            Assert.Equal(false, SelectionActions.LastResult);
            Assert.Equal(start, a.transform.position);
            Assert.Equal(start, a.GetComponent<ZNetView>().GetZDO().GetPosition());
            SelectionActions.LastResult = null;
            // The refused selection stays; the frame after a move still swallows the move key's release.
            Engine.Frame();
            Input.Press(KeyCode.LeftAlt);
            // Removal inside the ward is refused as well: LastResult is false and a survives.
            Tap(KeyCode.Mouse2);
            Assert.Equal(false, SelectionActions.LastResult);
            Assert.True(a);
        });
    }

    [Fact]
    public void EscapeCancelsThePreviewWithoutOpeningTheMenu()
    {
        Run(() =>
        {
            // Gives Menu.IsVisible a menu to report on.
            var menu = new GameObject("Menu").AddComponent<Menu>();
            spawned.Add(menu.gameObject);
            var start = new Vector3(2f, 0f, 0f);
            Piece a = Block(start);
            Preview(new Vector3(3f, 0f, -2f), new Vector3(4f, 0f, -2f), a);
            Assert.True(BuildSelection.Moving);
            // The first Escape must only cancel the preview. The menu stays hidden and the
            // selection is emptied.
            Tap(KeyCode.Escape);
            Assert.False(Menu.IsVisible());
            Assert.False(BuildSelection.Moving);
            Assert.Empty(BuildSelection.Pieces);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
            Assert.Equal(start, a.transform.position);
            // With nothing left to cancel, Escape opens the menu as usual.
            Tap(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
        });
    }
}
