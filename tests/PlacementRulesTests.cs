/*
 * Drive the hammer as a player does to check the build rules. A catalogue bench needs its unlock
 * and a nearby workbench unless the station rule is off. A Location blocks building while
 * placement is restricted. An extension needs its station unless placement is free. Only an
 * admin's rule change takes effect. Ready, Click and Clear are shared with the receipt tests:
 * Ready selects the piece that Click places, and Clear undoes the selection and the unlock and
 * destroys every object listed in made.
 */
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;
using Xunit;

public class PlacementRulesTests
{
    /// <summary>
    /// Later clicks aim 2 units forward or back from this point, so Click's 0.5 radius search does
    /// not find a bench placed earlier at Target.
    /// </summary>
    static readonly Vector3 Target = new(3f, 0f, 0f);

    /// <summary>
    /// The bench is found by its catalogue Id, and First throws if no entry has that Id.
    /// </summary>
    static Piece Bench => Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == "viking_bench");

    /// <summary>Unlocks the piece's gate, selects it on the hammer and makes ground to aim at.</summary>
    internal static GameObject Ready(Player player, Piece piece)
    {
        // The box is 200 by 1 by 200 and centred at y = -0.5, so its top face lies at y = 0 and
        // the aim ray hits ground under the target.
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(200f, 1f, 200f);
        // Setting the gate's discovered key unlocks the piece, and Clear removes the same key.
        player.m_customData["zfwc.discovered." + Catalogue.Pieces[piece].Gate] = "1";
        // Refresh runs after two frames, and the selection is asserted so that a piece missing
        // from the hammer fails here rather than in a later click.
        Engine.Run(2);
        WorldcraftPlugin.Refresh();
        Assert.True(player.GetBuildTool().SetSelected(piece));
        return ground;
    }

    /// <summary>Aims at the target and clicks as the player does; the pieces placed there.</summary>
    internal static List<Piece> Click(Player player, Vector3 target)
    {
        // The camera aims from eye height, 1.6 above the player's feet, at the target.
        GameCamera.instance.Aim(player.transform.position + Vector3.up * 1.6f, target);
        // A press and a release, each followed by a frame, make one click.
        Input.Press(KeyCode.Mouse0);
        Engine.Frame();
        Input.Release(KeyCode.Mouse0);
        Engine.Frame();
        // Only pieces placed by a player within 0.5 of the target are returned, so world pieces
        // are ignored and a refused click gives an empty list.
        var near = new List<Piece>();
        Piece.GetAllPiecesInRadius(target, 0.5f, near);
        return near.Where(p => p.IsPlacedByPlayer()).ToList();
    }

    internal static void Clear(Player player, Piece piece, List<GameObject> made)
    {
        // Clear deselects the piece, relocks it and destroys each listed object that still exists.
        // The closing frame lets Unity carry out the deferred destroys.
        player.GetBuildTool().SetSelected(null);
        player.m_customData.Remove("zfwc.discovered." + Catalogue.Pieces[piece].Gate);
        foreach (var o in made) if (o) Object.Destroy(o);
        Engine.Frame();
    }

    [Fact]
    public void CataloguePieceNeedsItsStationUnlessTheRuleIsOff()
    {
        World.Start();
        var player = World.Player;
        var piece = Bench;
        var made = new List<GameObject> { Ready(player, piece) };
        // The message count is read before the first click, so the test can show that the refusal
        // adds exactly one message.
        int messages = MessageHud.instance.m_messages.Count;
        try
        {
            Assert.Empty(Click(player, Target));
            Assert.Equal(messages + 1, MessageHud.instance.m_messages.Count);
            Assert.Equal(Localization.instance.Localize("$msg_missingrequirement"), MessageHud.instance.LastMessage);
            // A workbench at x = -3 is 6 units from Target, close enough to satisfy the station
            // rule.
            made.Add(World.Spawn("piece_workbench", new Vector3(-3f, 0f, 0f)));
            var placed = Click(player, Target);
            made.AddRange(placed.Select(p => p.gameObject));
            Assert.Single(placed);
            // made[1] is the workbench, because made[0] is the ground from Ready. With it gone,
            // the next click succeeds only because the station rule is off.
            Object.Destroy(made[1]);
            WorldcraftPlugin.RequireStation.Value = false;
            placed = Click(player, Target + Vector3.forward * 2f);
            made.AddRange(placed.Select(p => p.gameObject));
            Assert.Single(placed);
            // With the unlock removed, placement is refused even though the station rule is off,
            // so the unlock gate is checked separately from the station.
            player.m_customData.Remove("zfwc.discovered." + Catalogue.Pieces[piece].Gate);
            GameCamera.instance.Aim(player.transform.position + Vector3.up * 1.6f, Target + Vector3.back * 2f);
            Assert.False(player.TryPlacePiece(piece));
        }
        finally
        {
            // The rule is reset before Clear even if an assertion threw.
            WorldcraftPlugin.RequireStation.Value = true;
            Clear(player, piece, made);
        }
    }

    [Fact]
    public void NoBuildLocationRefusesOnlyWhilePlacementIsRestricted()
    {
        World.Start();
        var player = World.Player;
        var piece = Bench;
        // The workbench is spawned up front, so the Location at the target is the only reason left
        // for a refusal.
        var made = new List<GameObject> { Ready(player, piece), World.Spawn("piece_workbench", new Vector3(-3f, 0f, 0f)) };
        var site = new GameObject("Site");
        site.transform.position = Target;
        site.AddComponent<Location>();
        made.Add(site);
        try
        {
            Assert.Empty(Click(player, Target));
            Assert.Equal(Localization.instance.Localize("$msg_nobuildzone"), MessageHud.instance.LastMessage);
            // Turning the restriction off lets the same click at the same spot place the bench.
            WorldcraftPlugin.RestrictPlacement.Value = false;
            var placed = Click(player, Target);
            made.AddRange(placed.Select(p => p.gameObject));
            Assert.Single(placed);
        }
        finally
        {
            WorldcraftPlugin.RestrictPlacement.Value = true;
            Clear(player, piece, made);
        }
    }

    [Fact]
    public void CatalogueExtensionNeedsItsStationUnlessFreeAndCountsAsTheNativeUpgrade()
    {
        World.Start();
        var player = World.Player;
        var piece = Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == "viking_forge_ext1");
        var made = new List<GameObject> { Ready(player, piece), World.Spawn("piece_workbench", new Vector3(-3f, 0f, 0f)) };
        try
        {
            // A workbench alone does not satisfy the extension, which is refused with the
            // missing-station message.
            Assert.Empty(Click(player, Target));
            Assert.Equal(Localization.instance.Localize("$msg_extensionmissingstation"), MessageHud.instance.LastMessage);
            // With placement cost switched off, the same click succeeds without a forge.
            player.SetNoPlacementCost(true);
            var placed = Click(player, Target);
            made.AddRange(placed.Select(p => p.gameObject));
            Assert.Single(placed);
            player.SetNoPlacementCost(false);
            // The forge sits 2 units from the placed catalogue extension and 1 unit from a native
            // forge_ext1. Level 2 shows the two count as one upgrade rather than two.
            var forge = World.Spawn("forge", Target + Vector3.right * 2f).GetComponent<CraftingStation>();
            made.Add(forge.gameObject);
            made.Add(World.Spawn("forge_ext1", Target + Vector3.right * 3f));
            Assert.Equal(2, forge.GetLevel());
        }
        finally
        {
            // Placement cost is reset here too, in case an assertion fired while it was on.
            player.SetNoPlacementCost(false);
            Clear(player, piece, made);
        }
    }

    [Fact]
    public void AdminRuleChangeReachesSecondClientAndNonAdminChangesNothing()
    {
        World.Start();
        var client = World.Server.Join();
        var player = World.Join("Second", 2);
        var piece = Bench;
        var made = new List<GameObject> { Ready(player, piece), client.gameObject, player.gameObject };
        try
        {
            // While the client is not an admin, neither BuildRules.Set nor the raw RPC sent to the
            // server peer turns RequireStation off, so the click is still refused.
            BuildRules.Set(BuildRules.Rule.Station, false);
            ZRoutedRpc.instance.InvokeRoutedRPC(client.GetServerPeer().m_uid, "ValhAllCraft_SetBuildRule", (int)BuildRules.Rule.Station, false);
            Assert.True(WorldcraftPlugin.RequireStation.Value);
            Assert.Empty(Click(player, Target));
            // Once the client's UID is on the server's admin list, the same Set turns the rule off
            // and the bench places without a workbench.
            World.Server.m_adminList.Add(client.GetUID());
            BuildRules.Set(BuildRules.Rule.Station, false);
            Assert.False(WorldcraftPlugin.RequireStation.Value);
            var placed = Click(player, Target);
            made.AddRange(placed.Select(p => p.gameObject));
            Assert.Single(placed);
        }
        finally
        {
            // The admin entry and the rule are restored before Clear, whether or not the
            // assertions passed.
            World.Server.m_adminList.Remove(client.GetUID());
            WorldcraftPlugin.RequireStation.Value = true;
            World.Server.Use();
            Clear(player, piece, made);
        }
    }
}
