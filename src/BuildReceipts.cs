/*
 * Records what each newly placed catalogue piece actually cost its placer and refunds exactly that
 * on removal. PlacePiece remembers the piece and frame, SetCreator marks the new network object
 * and keeps it when it matches, and ConsumeResources compares inventory counts before and after to
 * write the receipt. DropResources is replaced for catalogue pieces: it drops the receipt, or for
 * unmarked pieces a bundled legacy cost or the design's cost, then clears it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    internal static class BuildReceipts
    {
        /// <summary>
        /// Receipt format: comma-separated prefab:count pairs, or Empty when nothing is owed.
        /// </summary>
        internal const string Key = "zfwc_materials_paid";
        private const string Empty = "-";
        /// <summary>
        /// State shared by the patches during one placement; frame ties them to the same frame so a
        /// leftover piece from an earlier call isn't matched.
        /// </summary>
        private static Piece selected;
        private static ZDO placed;
        private static int frame;
        private static bool placing;
        /// <summary>
        /// Each tab-separated row of the embedded resource maps a design id to a cost string in the
        /// receipt format.
        /// </summary>
        private static Dictionary<string, string> ReadLegacyCosts()
        {
            using (Stream source = typeof(BuildReceipts).Assembly.GetManifestResourceStream("Worldcraft.LegacyCosts"))
            using (StreamReader reader = new StreamReader(source))
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                string row;
                while ((row = reader.ReadLine()) != null)
                {
                    string[] fields = row.Split('\t');
                    result.Add(fields[0], fields[1]);
                }
                return result;
            }
        }
        private static readonly Dictionary<string, string> legacyCosts = ReadLegacyCosts();
        private static readonly Func<ZDO, bool> Cheated = AccessTools.MethodDelegate<Func<ZDO, bool>>(AccessTools.Method(AccessTools.TypeByName("CheatUtils"), "IsCheated", new[] { typeof(ZDO) }));

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class Placement
        {
            private static void Prefix(Player __instance, Piece piece)
            {
                selected = piece;
                placed = null;
                frame = Time.frameCount;
                placing = __instance == Player.m_localPlayer && Catalogue.ByToken.ContainsKey(piece.m_name);
            }

            private static void Finalizer() => placing = false;
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class NewBuild
        {
            /// <summary>
            /// Only a piece with no creator yet is new, so SetCreator on an existing piece keeps
            /// its receipt.
            /// </summary>
            private static void Prefix(Piece __instance, out bool __state) => __state = Catalogue.ByToken.ContainsKey(__instance.m_name) && __instance.GetCreator() == 0;

            private static void Postfix(Piece __instance, bool __state, ZNetView ___m_nview)
            {
                if (!__state || !Catalogue.ByToken.ContainsKey(__instance.m_name) || !___m_nview || !___m_nview.IsOwner() || !__instance.IsPlacedByPlayer())
                    return;
                ZDO zdo = ___m_nview.GetZDO();
                // Empty is written first, so if no payment gets recorded afterwards, removal drops
                // nothing.
                zdo.Set(Key, Empty);
                if (placing && selected && selected.m_name == __instance.m_name && frame == Time.frameCount)
                    placed = zdo;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Payment
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, out int[] __state)
            {
                __state = null;
                // Counts are taken only for the local player paying the selected piece's own
                // requirement array in the placement frame.
                if (placed == null || !selected || Time.frameCount != frame || requirements != selected.m_resources || __instance != Player.m_localPlayer)
                    return;
                Inventory inv = __instance.GetInventory();
                __state = requirements.Select(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name)).ToArray();
            }

            private static void Postfix(Player __instance, Piece.Requirement[] requirements, int[] __state)
            {
                if (__state == null || placed == null)
                    return;
                Inventory inv = __instance.GetInventory();
                List<string> paid = new List<string>();
                for (int i = 0; i < requirements.Length; ++i)
                {
                    ItemDrop item = requirements[i].m_resItem;
                    // Example: 10 of an item before and 6 after records name:4; items not reduced
                    // are skipped, and none reduced stores Empty.
                    int spent = __state[i] - inv.CountItems(item.m_itemData.m_shared.m_name);
                    if (spent > 0)
                        paid.Add(item.name + ":" + spent);
                }
                placed.Set(Key, paid.Count > 0 ? string.Join(",", paid) : Empty);
                placed = null;
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class Refund
        {
            private static bool Prefix(Piece __instance, ZNetView ___m_nview)
            {
                // Returning true keeps the game's own drop for other pieces; for catalogue pieces
                // only the owner drops anything.
                if (!Catalogue.ByToken.TryGetValue(__instance.m_name, out Design design) || !__instance.IsPlacedByPlayer())
                    return true;
                if (!___m_nview || !___m_nview.IsOwner())
                    return false;
                ZDO zdo = ___m_nview.GetZDO();
                string cost = zdo.GetString(Key);
                // No receipt was ever written: free-placed pieces refund nothing, others the
                // legacy cost for their id or else the design's cost.
                if (cost.Length == 0)
                {
                    if (zdo.GetBool("zfwc_free_placement"))
                        return false;
                    if (!legacyCosts.TryGetValue(design.Id, out cost))
                        cost = string.Join(",", design.Cost.Select(c => c.Key + ":" + c.Value));
                }
                if (cost == Empty)
                    return false;
                // At least 0.6 above the piece and 0.35 above ground: a piece at height 10 on
                // ground at 12 drops at 12.35.
                Vector3 position = __instance.transform.position + Vector3.up * Mathf.Max(0.6f, __instance.m_returnResourceHeightOffset);
                position.y = Mathf.Max(position.y, ZoneSystem.instance.GetGroundHeight(position) + 0.35f);
                foreach (string entry in cost.Split(','))
                {
                    string[] fields = entry.Split(':');
                    ItemDrop item = ObjectDB.instance.GetItemPrefab(fields[0]).GetComponent<ItemDrop>();
                    int remaining = int.Parse(fields[1]);
                    // Drops in stacks up to the item's max, e.g. 120 with a max of 50 gives 50,
                    // 50, 20.
                    while (remaining > 0)
                    {
                        ItemDrop.ItemData refund = item.m_itemData.Clone();
                        refund.m_dropPrefab = item.gameObject;
                        refund.m_stack = Mathf.Min(remaining, refund.m_shared.m_maxStackSize);
                        refund.m_cheated = Cheated(zdo) && !PlayerProfile.s_bypassCheatChecks;
                        ItemDrop.DropItem(refund, 0, position, Quaternion.identity);
                        remaining -= refund.m_stack;
                    }
                }
                // Reset so a repeated call refunds nothing.
                zdo.Set(Key, Empty);
                return false;
            }
        }
    }
}
