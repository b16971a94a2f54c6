/*
 * Redirects every read of m_noSupportWear in WearNTear.UpdateWear to RequiresSupport. With
 * StructuralPhysics off, catalogue pieces and player-placed hammer pieces then count as needing no
 * support; with it on, the flag passes through unchanged.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

// With the structural-physics rule disabled, ValhAllCraft pieces and
// player-built hammer pieces no longer need support.
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
static class StructuralStability
{
  static bool RequiresSupport(WearNTear wear)
  {
    // Physics on, or a piece already exempt: the original flag stands.
    if (!wear.m_noSupportWear || WorldcraftPlugin.StructuralPhysics.Value) return wear.m_noSupportWear;
    if (!wear.TryGetComponent<Piece>(out Piece piece)) return true;
    if (Catalogue.ByToken.ContainsKey(piece.m_name)) return false;
    if (!piece.IsPlacedByPlayer() || !Catalogue.Hammer || !ZNetScene.instance) return true;
    GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject));
    return !Catalogue.Hammer.m_pieces.Contains(prefab);
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var field = AccessTools.Field(typeof(WearNTear), nameof(WearNTear.m_noSupportWear));
    bool replaced = false;
    foreach (var instruction in instructions)
    {
      if (instruction.LoadsField(field))
      {
        // The field load consumed the WearNTear reference, and the static call takes that same
        // reference as its argument, so the stack stays balanced.
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(StructuralStability), nameof(RequiresSupport));
        replaced = true;
      }
      yield return instruction;
    }
    if (!replaced) throw new System.InvalidOperationException("Missing structural support check in WearNTear.UpdateWear.");
  }
}
