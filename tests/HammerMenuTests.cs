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
    static List<BuildUiPieceButton> Buttons(BuildUi ui) => AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons")(ui);
    static List<BuildUiPieceButton> Shown(BuildUi ui) => Buttons(ui).Where(b => b.gameObject.activeSelf).ToList();
    static LinkedList<Piece> Queue => (LinkedList<Piece>)AccessTools.Field(typeof(WorldcraftPlugin), "iconQueue").GetValue(null);
    static GUIFramework.GuiInputField SearchField(BuildUi ui) => AccessTools.FieldRefAccess<BuildUi, GUIFramework.GuiInputField>("m_searchField")(ui);

    [Fact]
    public void BuildMenuMovesScalesTogglesFiltersAndMarksLockedPieces()
    {
        World.Start();
        var offset = WorldcraftPlugin.Offset.Value;
        var scale = WorldcraftPlugin.Scale.Value;
        var all = WorldcraftPlugin.ShowAll.Value;
        var station = WorldcraftPlugin.RequireStation.Value;
        var ui = Hud.instance.m_buildUi;
        var table = World.Player.GetBuildTool();
        var category = table.m_selectedCategory;
        try
        {
            WorldcraftPlugin.ShowAll.Value = true;
            table.m_selectedCategory = Catalogue.Pieces.Keys.First().m_category;
            Hud.instance.ShowPieceSelection();
            var panel = (RectTransform)ui.transform.Find("Panel");
            var start = panel.anchoredPosition;
            var header = ui.GetComponentInChildren<HammerDrag>().transform;
            header.GetComponent<HammerDrag>().OnDrag(new PointerEventData { delta = new Vector2(30f, -20f) });
            Assert.Equal(new Vector2(30f, -20f), WorldcraftPlugin.Offset.Value);
            Assert.Equal(start + new Vector2(30f, -20f), panel.anchoredPosition);

            header.Find("Server settings").GetComponent<Button>().onClick.Invoke();
            Assert.True(header.Find("Server rules").gameObject.activeSelf);
            ui.GetComponentInChildren<HammerScale>().value = 0.8f;
            Assert.Equal(0.8f, WorldcraftPlugin.Scale.Value);
            Assert.Equal(0.8f, panel.localScale.x, 3);
            header.Find("Server rules/Station").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(!station, WorldcraftPlugin.RequireStation.Value);

            var locked = Buttons(ui).First(b => Catalogue.Pieces.ContainsKey(b.Piece));
            Assert.True(locked.transform.Find("Worldcraft lock").gameObject.activeSelf);
            Assert.Equal(locked.Piece, Queue.First(p => Buttons(ui).Any(b => b.Piece == p)));
            AccessTools.Method(typeof(Hud), "SetupPieceInfo").Invoke(Hud.instance, new object[] { locked.Piece });
            Assert.Contains(Knowledge.LockText(World.Player, locked.Piece, Catalogue.Pieces[locked.Piece]), Hud.instance.m_pieceDescription.text);

            var design = Catalogue.Pieces[locked.Piece];
            SearchField(ui).text = design.French.ToUpperInvariant();
            Assert.Contains(locked, Shown(ui));
            Assert.True(Shown(ui).Count < Buttons(ui).Count);

            int listed = Buttons(ui).Count;
            header.Find("Catalogue toggle").GetComponent<Button>().onClick.Invoke();
            Assert.False(WorldcraftPlugin.ShowAll.Value);
            Assert.True(Buttons(ui).Count < listed);
        }
        finally
        {
            SearchField(ui).text = "";
            table.m_selectedCategory = category;
            WorldcraftPlugin.RequireStation.Value = station;
            WorldcraftPlugin.Offset.Value = offset;
            WorldcraftPlugin.Scale.Value = scale;
            WorldcraftPlugin.ShowAll.Value = all;
            Hud.instance.HidePieceSelection();
        }
    }
}
