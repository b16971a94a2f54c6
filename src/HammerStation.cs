/*
 * Lets catalogue pieces on the hammer ignore their crafting station when the station requirement
 * is turned off. It does this by rewriting three game methods. In each one, the first read of
 * Piece.m_craftingStation becomes a call that may return null for such pieces. For the
 * requirements check, the rewrite also passes the requirement mode, so only the build check is
 * relaxed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

[HarmonyPatch]
internal static class HammerStation
{
    private static readonly MethodInfo Requirements = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
        new[] { typeof(Piece), typeof(Player.RequirementMode) });
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Requirements;
        yield return AccessTools.Method(typeof(Hud), "SetupPieceInfo");
        yield return AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
    }

    private static CraftingStation ForHammer(Piece piece)
    {
        // The real station is kept when the piece has none, when the config demands one, or when
        // the hammer is not the active tool.
        if (!piece.m_craftingStation || WorldcraftPlugin.RequireStation.Value || !HammerMenu.IsHammer) return piece.m_craftingStation;
        // The piece may be a placed instance or ghost rather than the prefab, so the prefab is
        // found by name and checked against the hammer's list. If the scene is missing, the piece
        // object itself is checked.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
        return Catalogue.Hammer.m_pieces.Contains(prefab ? prefab : piece.gameObject) ? null : piece.m_craftingStation;
    }

    private static CraftingStation ForRequirements(Piece piece, Player.RequirementMode mode)
    {
        // Only CanBuild mode drops the station; every other mode still reports the real one.
        return mode == Player.RequirementMode.CanBuild ? ForHammer(piece) : piece.m_craftingStation;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        FieldInfo station = AccessTools.Field(typeof(Piece), nameof(Piece.m_craftingStation));
        bool replaced = false;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!replaced && instruction.LoadsField(station))
            {
                replaced = true;
                bool checkMode = original.Equals(Requirements);
                // The Piece reference already on the stack becomes ForHammer's argument. In
                // HaveRequirements, argument 2 is the mode (0 is the player, 1 the piece), so the
                // piece and mode feed ForRequirements instead.
                instruction.opcode = checkMode ? OpCodes.Ldarg_2 : OpCodes.Call;
                instruction.operand = checkMode ? null : AccessTools.Method(typeof(HammerStation), nameof(ForHammer));
                yield return instruction;
                if (checkMode) yield return CodeInstruction.Call(typeof(HammerStation), nameof(ForRequirements));
            }
            else yield return instruction;
        }
        // If the field read is not found, patching fails with an exception instead of leaving the
        // method unchanged.
        if (!replaced) throw new InvalidOperationException("Missing crafting station check in " + original);
    }
}
