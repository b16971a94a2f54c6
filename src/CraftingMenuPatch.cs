using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace Ellavex.Worldcraft;

/// <summary>Shared unlock gate for recipe display and placement.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
static class RecipeRequirements
{
    /// <summary>Hides catalogue pieces from the known check and defers to vanilla only when the piece is selectable.</summary>
    static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        // Pieces outside the catalogue keep the vanilla checks unchanged.
        if (!piece || !Catalogue.ByToken.ContainsKey(piece.m_name))
        {
            return true;
        }

        // Catalogue pieces always fail the known check, even in no-cost mode, because this test
        // comes before the no-cost test.
        if (mode == Player.RequirementMode.IsKnown)
        {
            __result = false;
            return false;
        }
        if (__instance.NoCostCheat())
        {
            __result = true;
            return false;
        }

        // Returning true hands the decision to vanilla, which still checks resources and stations.
        // A piece that cannot be selected is refused outright.
        if (Knowledge.CanSelect(__instance, piece))
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
static class NewMaterial
{
    /// <summary>Remembers whether the item's material was not yet known to the player.</summary>
    static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state) =>
        __state = !__instance.IsKnownMaterial(item.m_shared.m_name);

    /// <summary>Refreshes the menu when the local player learns a new material while holding the hammer.</summary>
    static void Postfix(Player __instance, bool __state)
    {
        // __state was taken before vanilla ran, since by now the material is already known. Only a
        // new material picked up while holding the hammer triggers a refresh.
        if (__state && __instance == Player.m_localPlayer && __instance.GetBuildTool() is { } tool && tool &&
            tool == Catalogue.Hammer)
        {
            WorldcraftPlugin.Refresh();
        }
    }
}

/// <summary>Blocks placement of pieces the player cannot select.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
static class PlacementGate
{
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (Knowledge.CanSelect(__instance, piece))
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
static class FreePlacement
{
    /// <summary>Skips resource consumption for catalogue costs in no-cost mode.</summary>
    static bool Prefix(Player __instance, Piece.Requirement[] requirements) =>
        !__instance.NoCostCheat() || !Catalogue.Costs.Contains(requirements);
}

[HarmonyPatch(typeof(StationExtension), nameof(StationExtension.GetExtensionName))]
static class EquivalentStationUpgrade
{
    /// <summary>Presents a Worldcraft proxy as the vanilla extension it stands for.</summary>
    static void Postfix(ref string __result)
    {
        if (Catalogue.ByToken.TryGetValue(__result, out Design? design) && design.NativeExtensionName is not null)
        {
            __result = design.NativeExtensionName;
        }
    }
}

[HarmonyPatch(typeof(Player), "SetPlacementGhostValid")]
static class CreativeStationPlacement
{
    /// <summary>Accepts catalogue extensions without a nearby station in no-cost mode.</summary>
    static void Prefix(
        Player __instance,
        ref bool valid,
        ref Player.PlacementStatus ___m_placementStatus,
        GameObject ___m_placementGhost)
    {
        // Only the missing-station failure is overridden. Every other placement status stays as
        // vanilla set it.
        if (___m_placementStatus != Player.PlacementStatus.ExtensionMissingStation || !__instance.NoCostCheat())
        {
            return;
        }
        if (___m_placementGhost && ___m_placementGhost.TryGetComponent(out Piece piece) &&
            Catalogue.ByToken.ContainsKey(piece.m_name))
        {
            // Both the stored status and the valid argument are changed, so vanilla continues as
            // if the placement were valid.
            ___m_placementStatus = Player.PlacementStatus.Valid;
            valid = true;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
static class HammerDismantling
{
    /// <summary>
    /// Per-thread flag that is set only while RemovePiece runs. The Prefix saves the previous value
    /// so nested calls restore it. The Finalizer also runs when RemovePiece throws, so the flag is
    /// never left set.
    /// </summary>
    [System.ThreadStatic]
    internal static bool Active;
    static void Prefix(out bool __state)
    {
        __state = Active;
        Active = true;
    }
    static void Finalizer(bool __state) => Active = __state;
}

[HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
static class DismantleWorldcraftPiece
{
    /// <summary>Allows the hammer to remove player-placed catalogue pieces.</summary>
    static bool Prefix(Piece piece, ref bool __result)
    {
        // Any other caller of CheckCanRemovePiece, and any piece that is not player-placed, keeps
        // the vanilla rules.
        if (!HammerDismantling.Active || !piece || !Catalogue.ByToken.ContainsKey(piece.m_name) ||
            !piece.IsPlacedByPlayer())
        {
            return true;
        }
        __result = true;
        return false;
    }
}
