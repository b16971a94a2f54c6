using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ellavex.Worldcraft;

/// <summary>
/// Adds the hammer's extras when the build menu opens and restores the tab's scroll position.
/// </summary>

[HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
static class HammerOpen
{
  static void Postfix(BuildUi __instance, ScrollRect ___m_pieceScrollRect,
    RectTransform ___m_tabContainer, int ___m_currentPieceList, int ___m_currentTagId)
  {
    // Also runs when the component exists but another tool is held, so Open hides the bar and
    // ApplyLayout restores the stock layout.
    if (HammerMenu.IsHammer || __instance.GetComponent<HammerMenu>())
      HammerMenu.Open(__instance, ___m_pieceScrollRect, ___m_tabContainer);
    // Category returns early unless the hammer is held.
    HammerMenu.Category(___m_currentPieceList, ___m_currentTagId);
  }
}

/// <summary>
/// With the hammer held, searching matches each chip's folded name index and its localized search terms.
/// </summary>
[HarmonyPatch(typeof(BuildUi), "UpdateSearch")]
static class HammerSearch
{
  static bool Prefix(BuildUi __instance, string term)
  {
    if (!HammerMenu.IsHammer) return true;
    HammerMenu.Search(__instance, term);
    // False skips the stock search entirely.
    return false;
  }
}

/// <summary>
/// Switching a tab keeps the text in the search field while the hammer is held.
/// </summary>

[HarmonyPatch(typeof(BuildUi), "SetCurrentTag")]
static class HammerTag
{
  static void Prefix(GuiInputField ___m_searchField, out string __state)
  {
    // Null marks "not the hammer", so the postfix does nothing. An empty field still gives an
    // empty string.
    __state = HammerMenu.IsHammer ? ___m_searchField.text : null;
  }

  static void Postfix(string __state, GuiInputField ___m_searchField,
    int ___m_currentPieceList, int ___m_currentTagId)
  {
    if (__state == null) return;
    // Without notify, so restoring the text does not start another search.
    if (__state != ___m_searchField.text) ___m_searchField.SetTextWithoutNotify(__state);
    HammerMenu.Category(___m_currentPieceList, ___m_currentTagId);
  }
}

/// <summary>
/// Marks locked recipes whenever a chip refreshes its requirements.
/// </summary>
[HarmonyPatch(typeof(BuildUiPieceButton), "UpdateRequirements")]
static class HammerBadge
{
  static void Postfix(BuildUiPieceButton __instance)
  {
    if (__instance.Piece && HammerMenu.IsHammer) HammerMenu.Mark(__instance);
  }
}

/// <summary>
/// A locked recipe cannot be selected; the player is told what it still needs.
/// </summary>
[HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
static class HammerSelection
{
  static bool Prefix(Piece piece)
  {
    var player = Player.m_localPlayer;
    // Pieces outside the catalogue always pass, so the stock handler runs for them with any tool.
    if (Knowledge.CanSelect(player, piece)) return true;
    player.Message(MessageHud.MessageType.Center, Knowledge.LockText(player, piece, Catalogue.Pieces[piece]));
    return false;
  }
}

/// <summary>
/// The stock description ends in the materials, so the requirement is added after it runs.
/// </summary>
[HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
static class HammerDetails
{
  static void Postfix(Hud __instance, Piece piece)
  {
    // Stock pieces and selectable ones keep the stock description.
    if (!piece || !Catalogue.Pieces.TryGetValue(piece, out var recipe) ||
        Knowledge.CanSelect(Player.m_localPlayer, piece)) return;
    __instance.m_pieceDescription.text += "\n<color=#e6bb73>" + Words.Local("$wc_locked") +
                                          " · " + Knowledge.LockText(Player.m_localPlayer, piece, recipe) +
                                          "</color>";
  }
}
