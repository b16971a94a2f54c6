/*
 * Drives the build menu in the test world by invoking button clicks, drag events and search text
 * directly, then checks the plugin's settings, layout and icon queue. Private fields of BuildUi
 * and WorldcraftPlugin are reached through Harmony's AccessTools, so the tests see the live button
 * list and the static icon queue. Most tests go through Run, which snapshots the plugin settings,
 * queued icons and selected category, forces ShowAll on, and restores everything in a finally
 * block. The admin test instead joins a client and a second player and undoes those joins on exit.
 */
using System.Collections.Generic;
using System.Linq;
using Ellavex.Worldcraft;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class HammerMenuTests
{
    /// <summary>
    /// The list is read afresh on every call, so counts taken after a toggle or tab switch reflect
    /// the rebuilt buttons.
    /// </summary>
    static List<BuildUiPieceButton> Buttons(BuildUi ui) => AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons")(ui);
    static List<BuildUiPieceButton> Shown(BuildUi ui) => Buttons(ui).Where(b => b.gameObject.activeSelf).ToList();
    /// <summary>
    /// Both fields are static, so the queue persists between tests unless Run rebuilds it.
    /// </summary>
    static LinkedList<Piece> Queue => (LinkedList<Piece>)AccessTools.Field(typeof(WorldcraftPlugin), "iconQueue").GetValue(null);
    static IDictionary<Piece, LinkedListNode<Piece>> Queued => (IDictionary<Piece, LinkedListNode<Piece>>)AccessTools.Field(typeof(WorldcraftPlugin), "queued").GetValue(null);
    static GUIFramework.GuiInputField SearchField(BuildUi ui) => AccessTools.FieldRefAccess<BuildUi, GUIFramework.GuiInputField>("m_searchField")(ui);

    /// <summary>Runs a menu test in the world with the whole catalogue shown, then puts the settings, icon queue, category and search back and closes the menu.</summary>
    static void Run(System.Action<BuildUi, PieceTable> test)
    {
        World.Start();
        var (all, station, offset, scale) = (WorldcraftPlugin.ShowAll.Value, WorldcraftPlugin.RequireStation.Value, WorldcraftPlugin.Offset.Value, WorldcraftPlugin.Scale.Value);
        var ui = Hud.instance.m_buildUi;
        var table = World.Player.GetBuildTool();
        var category = table.m_selectedCategory;
        // The queue is copied into a list first, because the tests clear the queue itself.
        var saved = Queue.ToList();
        try
        {
            WorldcraftPlugin.ShowAll.Value = true;
            test(ui, table);
        }
        finally
        {
            SearchField(ui).text = "";
            // The queue and its node lookup are cleared together so they stay in step, then the
            // saved pieces are requested again one by one in their saved order.
            Queue.Clear();
            Queued.Clear();
            foreach (var piece in saved) WorldcraftPlugin.RequestIcon(piece);
            table.m_selectedCategory = category;
            (WorldcraftPlugin.ShowAll.Value, WorldcraftPlugin.RequireStation.Value, WorldcraftPlugin.Offset.Value, WorldcraftPlugin.Scale.Value) = (all, station, offset, scale);
            Hud.instance.HidePieceSelection();
        }
    }

    [Fact]
    public void BuildMenuMovesScalesTogglesFiltersAndMarksLockedPieces() => Run((ui, table) =>
    {
        var station = WorldcraftPlugin.RequireStation.Value;
        // Opening on the first catalogue piece's category makes sure the listing holds at least
        // one catalogue piece for the lock checks below.
        table.m_selectedCategory = Catalogue.Pieces.Keys.First().m_category;
        Hud.instance.ShowPieceSelection();
        var panel = (RectTransform)ui.transform.Find("Panel");
        var start = panel.anchoredPosition;
        var header = ui.GetComponentInChildren<HammerDrag>().transform;
        header.GetComponent<HammerDrag>().OnDrag(new PointerEventData { delta = new Vector2(30f, -20f) });
        Assert.Equal(new Vector2(30f, -20f), WorldcraftPlugin.Offset.Value);
        // Dragging the header moves the panel by the same delta, so a start of (x, y) ends at (x +
        // 30, y - 20).
        Assert.Equal(start + new Vector2(30f, -20f), panel.anchoredPosition);

        header.Find("Server settings").GetComponent<Button>().onClick.Invoke();
        Assert.True(header.Find("Server rules").gameObject.activeSelf);
        ui.GetComponentInChildren<HammerScale>().value = 0.8f;
        Assert.Equal(0.8f, WorldcraftPlugin.Scale.Value);
        // Compared to three decimal places, since the scale is a float carried through the slider
        // and the transform.
        Assert.Equal(0.8f, panel.localScale.x, 3);
        header.Find("Server rules/Station").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(!station, WorldcraftPlugin.RequireStation.Value);

        var locked = Buttons(ui).First(b => Catalogue.Pieces.ContainsKey(b.Piece));
        Assert.True(locked.transform.Find("Worldcraft lock").gameObject.activeSelf);
        // Among the queued pieces, the first one that has a button should be the locked catalogue
        // piece.
        Assert.Equal(locked.Piece, Queue.First(p => Buttons(ui).Any(b => b.Piece == p)));
        // SetupPieceInfo is private on Hud, so it is called by reflection to fill in the
        // description for the chosen piece.
        AccessTools.Method(typeof(Hud), "SetupPieceInfo").Invoke(Hud.instance, new object[] { locked.Piece });
        Assert.Contains(Knowledge.LockText(World.Player, locked.Piece, Catalogue.Pieces[locked.Piece]), Hud.instance.m_pieceDescription.text);

        var design = Catalogue.Pieces[locked.Piece];
        // Searching with the French name in upper case must still find the piece, and must hide at
        // least one other button.
        SearchField(ui).text = design.French.ToUpperInvariant();
        Assert.Contains(locked, Shown(ui));
        Assert.True(Shown(ui).Count < Buttons(ui).Count);

        int listed = Buttons(ui).Count;
        // Turning the catalogue toggle off clears ShowAll and rebuilds the list with fewer
        // buttons.
        header.Find("Catalogue toggle").GetComponent<Button>().onClick.Invoke();
        Assert.False(WorldcraftPlugin.ShowAll.Value);
        Assert.True(Buttons(ui).Count < listed);
    });

    /// <summary>
    /// Tabs are found by the category's enum name under Panel/Tabs, and clicked as a user would.
    /// </summary>
    static void Tab(BuildUi ui, Piece.PieceCategory category) => ui.transform.Find("Panel/Tabs/" + category).GetComponent<Button>().onClick.Invoke();

    [Fact]
    public void SearchFoldsAccentsAndCaseAcrossLanguagesAndEmptyTextListsTheCategoryAgain() => Run((ui, table) =>
    {
        Hud.instance.ShowPieceSelection();
        Tab(ui, Piece.PieceCategory.Crafting);
        Assert.Equal("English", Localization.instance.GetSelectedLanguage());
        var prep = Buttons(ui).Single(b => Catalogue.Pieces.TryGetValue(b.Piece, out var d) && d.Id == "viking_preptable");
        // With English selected, an upper-case query without accents must match only the prep
        // table.
        SearchField(ui).text = "PREPARACION";
        Assert.Equal(new[] { prep }, Shown(ui));
        // Adding a word that no piece has leaves nothing shown.
        SearchField(ui).text = "preparacion zzz";
        Assert.Empty(Shown(ui));
        SearchField(ui).text = "";
        Assert.Equal(Buttons(ui), Shown(ui));
        Assert.True(Buttons(ui).Count > 1);
    });

    [Fact]
    public void OpeningACategoryQueuesIconsASearchMovesItsPieceToTheFrontAndHeadlessRendersNone() => Run((ui, table) =>
    {
        // Starting on Misc makes the Crafting click a real category change. The queue is emptied
        // after opening the menu, so only that tab's requests remain.
        table.m_selectedCategory = Piece.PieceCategory.Misc;
        Hud.instance.ShowPieceSelection();
        Queue.Clear();
        Queued.Clear();
        Tab(ui, Piece.PieceCategory.Crafting);
        var pieces = Buttons(ui).Select(b => b.Piece).ToList();
        Assert.Equal(3, pieces.Count);
        Assert.Equal(pieces, Queue);
        // Searching for the third piece's source moves it to the front of the queue, giving [p2,
        // p0, p1].
        SearchField(ui).text = Catalogue.Pieces[pieces[2]].Source;
        Assert.Equal(new[] { pieces[2], pieces[0], pieces[1] }, Queue);
        // Under the null graphics device, three frames pass with the menu open and the queue order
        // unchanged.
        Assert.Equal(UnityEngine.Rendering.GraphicsDeviceType.Null, SystemInfo.graphicsDeviceType);
        Engine.Run(3);
        Assert.True(Hud.InBuildUi());
        Assert.Equal(new[] { pieces[2], pieces[0], pieces[1] }, Queue);
    });

    [Fact]
    public void EachCategoryTabKeepsItsOwnScroll() => Run((ui, table) =>
    {
        var scroll = AccessTools.FieldRefAccess<BuildUi, ScrollRect>("m_pieceScrollRect")(ui);
        Hud.instance.ShowPieceSelection();
        Tab(ui, Piece.PieceCategory.Furniture);
        Engine.Frame();
        // A vertical normalized position of 1 is the top, so a tab seen for the first time opens
        // at the top while Furniture keeps its 0.35.
        scroll.verticalNormalizedPosition = 0.35f;
        Tab(ui, Piece.PieceCategory.BuildingStonecutter);
        // A frame lets the tab switch and layout settle before the scroll position is read.
        Engine.Frame();
        Assert.Equal(1f, scroll.verticalNormalizedPosition);
        scroll.verticalNormalizedPosition = 0.8f;
        Tab(ui, Piece.PieceCategory.Furniture);
        Engine.Frame();
        Assert.Equal(0.35f, scroll.verticalNormalizedPosition);
    });

    [Fact]
    public void NonAdminClientSeesNoRuleRowsAndCannotChangeARuleUntilMadeAdmin()
    {
        World.Start();
        var station = WorldcraftPlugin.RequireStation.Value;
        var ui = Hud.instance.m_buildUi;
        var client = World.Server.Join();
        var player = World.Join("Second", 2);
        try
        {
            Hud.instance.ShowPieceSelection();
            var header = ui.GetComponentInChildren<HammerDrag>().transform;
            header.Find("Server settings").GetComponent<Button>().onClick.Invoke();
            var row = header.Find("Server rules/Station");
            Assert.True(header.Find("Server rules").gameObject.activeSelf);
            // A non-admin sees the rules group open but the Station row hidden, with the group
            // only 38 high.
            Assert.False(row.gameObject.activeSelf);
            Assert.Equal(38f, ((RectTransform)header.Find("Server rules")).sizeDelta.y);
            // Clicking the hidden row's button directly must leave the rule unchanged.
            row.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(station, WorldcraftPlugin.RequireStation.Value);

            // One frame after the client's UID joins the admin list, the row shows and its click
            // changes the rule.
            World.Server.m_adminList.Add(client.GetUID());
            Engine.Frame();
            Assert.True(row.gameObject.activeSelf);
            row.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(!station, WorldcraftPlugin.RequireStation.Value);
        }
        finally
        {
            World.Server.m_adminList.Remove(client.GetUID());
            WorldcraftPlugin.RequireStation.Value = station;
            Hud.instance.HidePieceSelection();
            World.Server.Use();
            Object.Destroy(player.gameObject);
            Object.Destroy(client.gameObject);
            // Object.Destroy takes effect at the end of a frame, so one frame is run to finish the
            // teardown.
            Engine.Frame();
        }
    }
}
