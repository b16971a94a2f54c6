/*
 * Keeps the menu closed when Escape instead cancels a hammer selection or move.
 */
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    internal static class SelectionPause
    {
        private static bool Prefix() => !Input.GetKeyDown(KeyCode.Escape) || !BuildSelection.ConsumeCancellation();
    }
}
