/*
 * Tracks which unlock milestones each player has reached, stored as markers in the player's custom
 * data. Markers come from boss kills and dvergr kills, both live and imported from past stats.
 * They also come from standing in certain locations, entering the Deep North, and standing near a
 * maypole the world generated. Poll reports whether anything changed, and the unlock checks then
 * combine a piece's milestone with whether every one of its materials is known. The kill patch at
 * the end credits kills as they are registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

internal static class Knowledge
{
    /// <summary>
    /// The three boss arrays are parallel and indexed by boss number. Index 0 is unused, and the
    /// loops start at 1.
    /// </summary>
    private static readonly string[] bossGates = { "", "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader", "frozenking" };
    private static readonly string[] bossKeys = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" };
    private static readonly string[] bossNames = { "", "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader", "$enemy_frozenking" };
    /// <summary>
    /// A scratch list reused by Poll for the radius query and cleared afterwards.
    /// </summary>
    private static readonly List<Piece> nearby = new();
    private static readonly Dictionary<string, string> sites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["StoneCircle"] = "circle", ["StoneHenge"] = "henge", ["Dolmen"] = "dolmen",
        ["GoblinCamp"] = "village", ["FulingVillage"] = "village",
        ["WoodFarm"] = "homestead", ["WoodVillage"] = "homestead", ["WoodHouse"] = "homestead",
    };
    /// <summary>
    /// The player and cheat state from the last Poll, so a change of player or a cheat toggle
    /// counts as a change.
    /// </summary>
    private static Player previous;
    private static bool previousNoCost;

    private static string Key(string milestone) => "zfwc.discovered." + milestone;
    internal static bool Record(Player p, string gate)
    {
        // Returns true only when a new marker is written. A missing player, an empty gate or an
        // existing marker writes nothing.
        if (!p || string.IsNullOrEmpty(gate) || p.m_customData.ContainsKey(Key(gate))) return false;
        p.m_customData[Key(gate)] = "1";
        return true;
    }
    internal static bool IsDvergr(string name) => name is not null &&
        (name.StartsWith("$enemy_dvergr", StringComparison.OrdinalIgnoreCase) || name.StartsWith("$enemy_dverger", StringComparison.OrdinalIgnoreCase));
    internal static void Credit(int order, string enemy)
    {
        // A boss number in range picks its gate; for example 3 gives bonemass. Otherwise a dvergr
        // name gives dvergr, and anything else gives null, which Record ignores.
        string gate = order > 0 && order < bossGates.Length ? bossGates[order] : IsDvergr(enemy) ? "dvergr" : null;
        if (Record(Player.m_localPlayer, gate)) WorldcraftPlugin.Refresh();
    }
    private static bool ImportPastVictories(Player p)
    {
        // Stats may be null when no game or profile exists; then only unique keys count.
        Dictionary<string, float> stats = Game.instance?.GetPlayerProfile()?.m_playerStats[0].m_enemyStats[0];
        bool changed = false;
        for (int i = 1; i < bossGates.Length; i++)
            if (p.HaveUniqueKey(bossKeys[i]) || stats is not null && stats.TryGetValue(bossNames[i], out float kills) && kills > 0f)
                changed |= Record(p, bossGates[i]);
        if (stats is not null && stats.Any(pair => pair.Value > 0f && IsDvergr(pair.Key))) changed |= Record(p, "dvergr");
        return changed;
    }
    internal static bool Poll(Player p)
    {
        // ImportPastVictories runs once per new player, so kills from before the marker system
        // existed still unlock gates.
        bool changed = previous != p || previousNoCost != p.NoCostCheat();
        if (previous != p) changed |= ImportPastVictories(p);
        previous = p;
        previousNoCost = p.NoCostCheat();
        Vector3 position = p.transform.position;
        Location location = Location.GetLocation(position);
        if (location)
        {
            string name = location.gameObject.name;
            foreach (KeyValuePair<string, string> site in sites)
                if (name.StartsWith(site.Key, StringComparison.OrdinalIgnoreCase)) { changed |= Record(p, site.Value); break; }
        }
        if (p.GetCurrentBiome() == Heightmap.Biome.DeepNorth) changed |= Record(p, "northvisit");
        // Once the maypole marker exists, the radius query is skipped on later polls.
        if (p.m_customData.ContainsKey(Key("maypole"))) return changed;
        nearby.Clear();
        Piece.GetAllPiecesInRadius(position, 8f, nearby);
        foreach (Piece piece in nearby)
            if (piece && Utils.GetPrefabName(piece.gameObject) == "piece_maypole" && !piece.IsPlacedByPlayer()) { changed |= Record(p, "maypole"); break; }
        nearby.Clear();
        return changed;
    }
    internal static bool HasGate(Player p, string gate) => p && p.m_customData.ContainsKey(Key(gate));

    internal static bool Learned(Player p, Piece piece, Design d)
    {
        if (!HasGate(p, d.Gate)) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (!p.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)) return false;
        return true;
    }

    internal static bool CanSelect(Player p, Piece piece)
    {
        // Pieces outside the catalogue are always selectable. Catalogue pieces need a player with
        // the no-cost cheat or a learned design.
        return !piece || !Catalogue.ByToken.TryGetValue(piece.m_name, out Design d) ||
            p && (p.NoCostCheat() || Learned(p, piece, d));
    }

    internal static string LockText(Player p, Piece piece, Design d)
    {
        List<string> lines = new();
        if (!HasGate(p, d.Gate)) lines.Add(Words.Local("$wc_gate_" + d.Gate));
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            string material = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (!p.IsKnownMaterial(material)) lines.Add(Words.Local("$wc_discover") + " " + Words.Local(material));
        }
        // Each missing milestone or material becomes one part of the text, joined with a dot
        // separator.
        return string.Join(" · ", lines);
    }
}

[HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
internal static class PersonalKillCredit
{
    /// <summary>
    /// Runs after each registered kill and credits only the local player.
    /// </summary>
    private static void Postfix(string enemyName, int bossNumber) => Knowledge.Credit(bossNumber, enemyName);
}
