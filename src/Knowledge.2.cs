/*
 * Tracks catalogue milestones as keys in the player's custom data, each recorded once with the
 * value "1", and nothing here removes them. Milestones arrive three ways: Credit on each
 * registered kill, ImportPastVictories when Poll first sees a player, and Poll's checks of
 * location, biome and nearby maypoles. Learned needs the design's gate plus every resource
 * material known. CanSelect adds the no-cost cheat and passes any piece outside the catalogue, and
 * LockText lists what is missing. The patches feed kills into Credit and filter the hammer's
 * available pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ellavex.Worldcraft;

/// <summary>
/// Every milestone the catalogue gates on, and whether the player has it. Milestones are kept in the
/// player's custom data.
/// </summary>
static class Knowledge
{
  /// <summary>
  /// Three parallel arrays indexed by boss number. Entry 0 is never read, because Credit and the
  /// import loop start at 1.
  /// </summary>
  static readonly string[] bossGates = { "", "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader", "frozenking" };
  static readonly string[] bossKeys = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" };
  static readonly string[] bossNames = { "", "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader", "$enemy_frozenking" };
  /// <summary>
  /// Reused buffer for the maypole scan, cleared before and after each use.
  /// </summary>
  static readonly List<Piece> nearby = new();
  /// <summary>
  /// Maps location-name prefixes to milestones, without regard to case. Several prefixes share one
  /// milestone.
  /// </summary>
  static readonly Dictionary<string, string> sites = new(StringComparer.OrdinalIgnoreCase)
  {
    { "StoneCircle", "circle" }, { "StoneHenge", "henge" }, { "Dolmen", "dolmen" },
    { "GoblinCamp", "village" }, { "FulingVillage", "village" },
    { "WoodFarm", "homestead" }, { "WoodVillage", "homestead" }, { "WoodHouse", "homestead" }
  };

  static string Key(string milestone) => "zfwc.discovered." + milestone;

  /// <summary>
  /// Returns true only for a new record. A null player, an empty gate or an existing key returns
  /// false.
  /// </summary>
  internal static bool Record(Player p, string gate)
  {
    if (p == null || string.IsNullOrEmpty(gate) || p.m_customData.ContainsKey(Key(gate)))
      return false;
    p.m_customData[Key(gate)] = "1";
    return true;
  }

  internal static bool IsDvergr(string name) =>
    name != null && (name.StartsWith("$enemy_dvergr", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("$enemy_dverger", StringComparison.OrdinalIgnoreCase));

  // A boss is credited by its number, a Dvergr by its name.
  internal static void Credit(int order, string enemy)
  {
    // For example, order 3 selects bossGates[3]. An order of 0 or one out of range falls to the
    // name check, and if that fails the gate is null, which Record rejects.
    var gate = order > 0 && order < bossGates.Length ? bossGates[order]
      : IsDvergr(enemy) ? "dvergr" : null;
    // The catalogue is refreshed only when a milestone is newly recorded.
    if (Record(Player.m_localPlayer, gate)) WorldcraftPlugin.Refresh();
  }

  // Credits bosses already beaten, by unique key or kill statistics, and any Dvergr kills.
  // Milestones already recorded are never taken away.
  static bool ImportPastVictories(Player p)
  {
    // kills is null when there is no game instance or profile, and then only unique keys count.
    var kills = Game.instance?.GetPlayerProfile()?.m_playerStats[0].m_enemyStats[0];
    var record = false;
    for (var order = 1; order < bossGates.Length; order++)
    {
      // Either a unique key or a positive kill count is enough for each boss.
      if (p.HaveUniqueKey(bossKeys[order]) ||
          kills != null && kills.TryGetValue(bossNames[order], out var killed) && killed > 0f)
        record |= Record(p, bossGates[order]);
    }
    if (kills != null && kills.Any(pair => pair.Value > 0f && IsDvergr(pair.Key)))
      record |= Record(p, "dvergr");
    return record;
  }

  // Reports whether anything changed: another player, the no-cost cheat, or a milestone reached at
  // the player's position.
  static Player previous;
  static bool previousNoCost;

  internal static bool Poll(Player p)
  {
    // A different player or a toggled no-cost cheat counts as a change on its own. The first call
    // with any player is always a change.
    var record = previous != p || previousNoCost != p.NoCostCheat();
    // Past victories are imported once each time the polled player changes.
    if (previous != p) record |= ImportPastVictories(p);
    previous = p;
    previousNoCost = p.NoCostCheat();

    var at = p.transform.position;
    var location = Location.GetLocation(at, true);
    if (location)
    {
      var name = location.gameObject.name;
      // The first matching prefix records its milestone and stops the search.
      foreach (var site in sites)
        if (name.StartsWith(site.Key, StringComparison.OrdinalIgnoreCase))
        {
          record |= Record(p, site.Value);
          break;
        }
    }
    if (p.GetCurrentBiome() == Heightmap.Biome.DeepNorth) record |= Record(p, "northvisit");
    // The radius scan is skipped once the maypole milestone is recorded.
    if (!p.m_customData.ContainsKey(Key("maypole")))
    {
      nearby.Clear();
      Piece.GetAllPiecesInRadius(at, 8f, nearby);
      foreach (var piece in nearby)
        if (piece && Utils.GetPrefabName(piece.gameObject) == "piece_maypole" && !piece.IsPlacedByPlayer())
        {
          record |= Record(p, "maypole");
          break;
        }
      nearby.Clear();
    }
    return record;
  }

  internal static bool HasGate(Player p, string gate) =>
    p && p.m_customData.ContainsKey(Key(gate));

  internal static bool Learned(Player p, Piece piece, Design d)
  {
    if (!HasGate(p, d.Gate)) return false;
    foreach (var item in piece.m_resources)
      if (!p.IsKnownMaterial(item.m_resItem.m_itemData.m_shared.m_name)) return false;
    return true;
  }

  /// <summary>
  /// True for a null piece or a piece outside ByToken. Otherwise it needs a player who either has
  /// the cheat or has learned the piece, so a null player gets false.
  /// </summary>
  internal static bool CanSelect(Player p, Piece piece) =>
    !piece || !Catalogue.ByToken.TryGetValue(piece.m_name, out var d) || p && (p.NoCostCheat() || Learned(p, piece, d));

  /// <summary>
  /// Joins each missing requirement with " · ": the gate text if the gate is missing, then one
  /// entry for each unknown material.
  /// </summary>
  internal static string LockText(Player p, Piece piece, Design d)
  {
    var need = new List<string>();
    if (!HasGate(p, d.Gate)) need.Add(Words.Local("$wc_gate_" + d.Gate));
    foreach (var item in piece.m_resources)
    {
      var name = item.m_resItem.m_itemData.m_shared.m_name;
      if (!p.IsKnownMaterial(name)) need.Add(Words.Local("$wc_discover") + " " + Words.Local(name));
    }
    return string.Join(" · ", need);
  }
}

/// <summary>
/// Credits the local player for every registered kill.
/// </summary>
[HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
static class PersonalKillCredit
{
  static void Postfix(string enemyName, int bossNumber) => Knowledge.Credit(bossNumber, enemyName);
}

[HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
static class RecipeVisibility
{
  /// <summary>
  /// Runs last, so its adds and removes decide the hammer's final list.
  /// </summary>
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void After(PieceTable __instance, Player player, List<List<Piece>> ___m_availablePiecesByCategory)
  {
    if (__instance != Catalogue.Hammer || !player) return;
    foreach (var piece in Catalogue.Entries)
    {
      // Per-category list, indexed by the piece's category value.
      var category = ___m_availablePiecesByCategory[(int)piece.m_category];
      if (player.NoCostCheat() || WorldcraftPlugin.ShowAll.Value || Knowledge.Learned(player, piece, Catalogue.Pieces[piece]))
      {
        // Add and Remove report whether the set changed, so the category list changes only then
        // and stays free of duplicates.
        if (__instance.m_availablePieces.Add(piece)) category.Add(piece);
      }
      else if (__instance.m_availablePieces.Remove(piece)) category.Remove(piece);
    }
  }
}
