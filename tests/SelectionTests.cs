using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class SelectionTests
{
    static readonly List<GameObject> spawned = new();

    static Piece Block(Vector3 pos)
    {
        var go = World.Spawn("ZFWC_stone_block", pos);
        spawned.Add(go);
        var piece = go.GetComponent<Piece>();
        piece.SetCreator(World.Player.GetPlayerID());
        // A piece built before receipts: removal refunds its legacy cost.
        go.GetComponent<ZNetView>().GetZDO().Set(BuildReceipts.Key, "");
        return piece;
    }

    static void Aim(Vector3 target) => GameCamera.instance.Aim(target + new Vector3(0f, 3f, -1f), target);

    static void Tap(KeyCode key) { Input.Press(key); Engine.Frame(); Input.Release(key); Engine.Frame(); }

    /// <summary>Alt-clicks each piece, then holds the move key at from, lets the preview follow to to and places it.</summary>
    static void SelectAndMove(Vector3 from, Vector3 to, params Piece[] pieces)
    {
        Input.Press(KeyCode.LeftAlt);
        foreach (var piece in pieces) { Aim(piece.transform.position + Vector3.up * 0.5f); Tap(KeyCode.Mouse0); }
        Aim(from);
        Input.Press(KeyCode.Mouse1);
        Engine.Run(40, 0.05f);
        Input.Release(KeyCode.Mouse1);
        Aim(to);
        Engine.Frame();
        Input.Release(KeyCode.LeftAlt);
        Engine.Frame();
    }

    static void Run(System.Action test)
    {
        World.Start();
        var ground = new GameObject("Test ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(100f, 1f, 100f);
        spawned.Add(ground);
        spawned.Add(World.Spawn("piece_stonecutter", new Vector3(-3f, 0f, 0f)));
        var hold = WorldcraftPlugin.MoveHoldSeconds.Value;
        WorldcraftPlugin.MovePieces.Value = WorldcraftPlugin.RemoveSelection.Value = true;
        WorldcraftPlugin.MoveHoldSeconds.Value = 0.5f;
        try { test(); }
        finally
        {
            foreach (var key in new[] { KeyCode.LeftAlt, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Escape }) Input.Release(key);
            BuildSelection.Clear();
            Engine.Frame();
            WorldcraftPlugin.MovePieces.Value = WorldcraftPlugin.RemoveSelection.Value = false;
            WorldcraftPlugin.MoveHoldSeconds.Value = hold;
            foreach (var go in spawned) if (go) Object.Destroy(go);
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
            SelectAndMove(new Vector3(3f, 0f, -2f), new Vector3(4f, 0f, -2f), a, b);
            Assert.Equal(true, SelectionActions.LastResult);
            Assert.Equal(new Vector3(3f, 0f, 0f), a.transform.position);
            Assert.Equal(new Vector3(3f, 0f, 1.5f), b.transform.position);
            Assert.Equal(new Vector3(3f, 0f, 1.5f), b.GetComponent<ZNetView>().GetZDO().GetPosition());
            Engine.Run(5);
            Assert.Equal(new Vector3(3f, 0f, 0f), a.GetComponent<ZNetView>().GetZDO().GetPosition());

            Input.Press(KeyCode.LeftAlt);
            foreach (var piece in new[] { a, b }) { Aim(piece.transform.position + Vector3.up * 0.5f); Tap(KeyCode.Mouse0); }
            Tap(KeyCode.Mouse2);
            Assert.False(a || b);
            var refund = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null).Sum(d => d.m_itemData.m_stack);
            // Each block refunds its bundled legacy cost, Stone:3 and Wood:1.
            Assert.Equal(8, refund);
        });
    }
}
