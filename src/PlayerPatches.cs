/*
 * Gates, frees and relaxes the hammer's catalogue pieces. One set of patches decides which pieces
 * appear, can be chosen and can be placed, using Knowledge. Others loosen placement validity and
 * removal when the hammer is in use. A repair patch extends a single hammer repair to every
 * damaged piece of the connected build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

[HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
internal static class RecipeVisibility
{
    /// <summary>
    /// Runs last so the result of other patches to the same method is corrected afterwards.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(PieceTable __instance, Player player, List<List<Piece>> ___m_availablePiecesByCategory)
    {
        if (__instance != Catalogue.Hammer || !player) return;
        foreach (Piece piece in Catalogue.Entries)
        {
            List<Piece> category = ___m_availablePiecesByCategory[(int)piece.m_category];
            bool learned = player.NoCostCheat() || WorldcraftPlugin.ShowAll.Value ||
                Knowledge.Learned(player, piece, Catalogue.Pieces[piece]);
            // The category list changes only when the piece actually entered or left the available
            // set, so it never gains duplicates.
            if (learned ? __instance.m_availablePieces.Add(piece) : __instance.m_availablePieces.Remove(piece))
            {
                if (learned) category.Add(piece); else category.Remove(piece);
            }
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class RecipeRequirements
{
    private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        if (!piece || !Catalogue.ByToken.ContainsKey(piece.m_name)) return true;
        // IsKnown always reports catalogue pieces as unknown. The cheat always passes, and a
        // selectable piece falls through to the normal cost check.
        if (mode == Player.RequirementMode.IsKnown) { __result = false; return false; }
        if (__instance.NoCostCheat()) { __result = true; return false; }
        if (Knowledge.CanSelect(__instance, piece)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
internal static class NewMaterial
{
    private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
    {
        // The state records whether the material was new before the original call learns it.
        __state = !__instance.IsKnownMaterial(item.m_shared.m_name);
    }
    private static void Postfix(Player __instance, bool __state)
    {
        // A refresh happens only when the local player, holding the catalogue hammer, learns a new
        // material.
        if (__state && __instance == Player.m_localPlayer && __instance.GetBuildTool() && __instance.GetBuildTool() == Catalogue.Hammer)
            WorldcraftPlugin.Refresh();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class PlacementGate
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Placing a locked catalogue piece fails; every other piece passes to the original.
        if (Knowledge.CanSelect(__instance, piece)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class FreePlacement
{
    private static bool Prefix(Player __instance, Piece.Requirement[] requirements)
    {
        // Resources are skipped only under the no-cost cheat and only for cost arrays listed in
        // Catalogue.Costs.
        return !__instance.NoCostCheat() || !Catalogue.Costs.Contains(requirements);
    }
}

[HarmonyPatch(typeof(StationExtension), nameof(StationExtension.GetExtensionName))]
internal static class EquivalentStationUpgrade
{
    private static void Postfix(ref string __result)
    {
        // A design with a native extension name reports that name instead of its own token, so
        // code comparing extension names treats it as that native name.
        if (Catalogue.ByToken.TryGetValue(__result, out Design design) && design.NativeExtensionName is not null)
            __result = design.NativeExtensionName;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetPlacementGhostValid))]
internal static class CreativeStationPlacement
{
    private static readonly Func<Player, bool> OverlapsPlayer =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "CheckPlacementGhostVSPlayers"));
    private static void Prefix(Player __instance, ref bool valid, ref Player.PlacementStatus ___m_placementStatus, GameObject ___m_placementGhost)
    {
        // Only placements the game already rejected are reconsidered, and only for an active ghost
        // with a Piece while the hammer is in use.
        if (valid || !___m_placementGhost || !___m_placementGhost.activeSelf || !HammerMenu.IsHammer || !___m_placementGhost.TryGetComponent(out Piece piece)) return;
        // BuildRules.Relax decides whether this rejection status may be overridden.
        if (!BuildRules.Relax(___m_placementStatus, __instance.NoCostCheat())) return;
        Vector3 position = ___m_placementGhost.transform.position;
        PrivateArea area = piece.GetComponent<PrivateArea>();
        // Ward access and overlap with players are still enforced.
        if (!PrivateArea.CheckAccess(position, area ? area.m_radius : 0, false, area) || OverlapsPlayer(__instance)) return;
        if (WorldcraftPlugin.RestrictPlacement.Value && (Location.IsInsideNoBuildLocation(position) ||
            piece.m_onlyInTeleportArea && !EffectArea.IsPointInsideArea(position, EffectArea.Type.Teleport, 0))) return;
        // With the station requirement on and no cheat, a station extension still needs a station
        // in range.
        if (WorldcraftPlugin.RequireStation.Value && !__instance.NoCostCheat() &&
            piece.TryGetComponent(out StationExtension extension) && !extension.FindClosestStationInRange(position)) return;
        ___m_placementStatus = Player.PlacementStatus.Valid;
        valid = true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
internal static class HammerDismantling
{
    /// <summary>
    /// Thread-static so the flag applies only to the thread running RemovePiece.
    /// </summary>
    [ThreadStatic] internal static bool Active;
    private static void Prefix(out bool __state)
    {
        // The previous value is saved so a nested call does not clear the flag for its caller. The
        // finalizer restores it even if RemovePiece throws.
        __state = Active;
        Active = true;
    }
    private static void Finalizer(bool __state) => Active = __state;
}

[HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
internal static class DismantleWorldcraftPiece
{
    private static bool Prefix(Piece piece, ref bool __result)
    {
        // Only during RemovePiece may a player-placed catalogue piece always be removed. Outside
        // it, such as in the repair filter, the normal check applies.
        if (!HammerDismantling.Active || !piece || !Catalogue.ByToken.ContainsKey(piece.m_name) || !piece.IsPlacedByPlayer()) return true;
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Repair))]
internal static class MassRepair
{
    /// <summary>
    /// This delegate calls the patched Repair, so the call re-enters Prefix, which then lets the
    /// original run because repairing is set.
    /// </summary>
    private static readonly Action<Player, ItemDrop.ItemData, Piece> NativeRepair =
        AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData, Piece>>(AccessTools.Method(typeof(Player), "Repair"));
    private static readonly Func<Player, Piece, bool> CanRepair =
        AccessTools.MethodDelegate<Func<Player, Piece, bool>>(AccessTools.Method(typeof(Player), "CheckCanRemovePiece"));
    private static bool repairing;
    private static bool repaired;

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
    private static class Repaired
    {
        private static void Postfix(bool __result)
        {
            // Only records success of repairs that happen inside the mass repair.
            if (repairing && __result) repaired = true;
        }
    }

    private static bool Prefix(Player __instance, ItemDrop.ItemData toolItem, Piece repairPiece, ref Piece ___m_hoveringPiece)
    {
        if (repairing || !WorldcraftPlugin.MassRepair.Value || !HammerMenu.IsHammer || __instance != Player.m_localPlayer ||
            !BuildAssembly.IsBuild(___m_hoveringPiece)) return true;
        // The targets are connected pieces that have WearNTear, are outside no-build areas when
        // that restriction is on, pass ward access, pass the removal check and are below full
        // health.
        Piece[] damaged = BuildAssembly.Connected(___m_hoveringPiece).Where(p =>
            p.GetComponent<WearNTear>() && (!WorldcraftPlugin.RestrictPlacement.Value || !Location.IsInsideNoBuildLocation(p.transform.position)) &&
            PrivateArea.CheckAccess(p.transform.position, 0, false, false) && CanRepair(__instance, p) && p.GetComponent<WearNTear>().GetHealthPercentage() < 1f).ToArray();
        if (damaged.Length == 0) return true;
        Piece original = ___m_hoveringPiece;
        try
        {
            repairing = true;
            repaired = false;
            // The first damaged piece goes through the native repair, so its normal conditions
            // still apply. If that fails, the others are not touched.
            ___m_hoveringPiece = damaged[0];
            NativeRepair(__instance, toolItem, repairPiece);
            if (repaired)
            {
                int count = 1;
                // For example, with five damaged pieces, if the first and three of the other four
                // succeed, the message shows 4.
                foreach (Piece piece in damaged.Skip(1))
                    if (piece.GetComponent<WearNTear>().Repair()) count++;
                __instance.Message(MessageHud.MessageType.TopLeft, string.Format(Words.Local("$wc_repaired_many"), count));
            }
        }
        finally
        {
            // The hovered piece and both flags are restored even if the repair throws.
            ___m_hoveringPiece = original;
            repairing = false;
            repaired = false;
        }
        // When mass repair ran, the original is skipped so nothing is repaired twice.
        return false;
    }
}
