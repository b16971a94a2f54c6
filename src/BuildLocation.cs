/*
 * Lets the local player remove a hammer build that stands in a no-build location while placement
 * is unrestricted. RemovePiece's prefix records the aimed build's position, and the location check
 * reports false for that point during the call. The finalizer restores the earlier value, so
 * nested or failing calls leave it unchanged.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class BuildLocation
    {
        [ThreadStatic] private static Vector3? removable;

        private static void Prefix(Player __instance, int ___m_removeRayMask, out Vector3? __state)
        {
            __state = removable;
            removable = null;
            if (__instance != Player.m_localPlayer || !HammerMenu.IsHammer || WorldcraftPlugin.RestrictPlacement.Value || !GameCamera.instance)
                return;
            if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, ___m_removeRayMask) &&
                hit.collider.GetComponentInParent<Piece>() is Piece piece && BuildAssembly.IsBuild(piece))
                removable = piece.transform.position;
        }

        private static void Finalizer(Vector3? __state) => removable = __state;

        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        private static class LocationCheck
        {
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Points within 0.01 of the recorded position (0.0001 squared) are exempted, so
                // only a point at the piece's own position is affected.
                if (removable.HasValue && (removable.Value - point).sqrMagnitude < 0.0001f)
                    __result = false;
            }
        }
    }
}
