/*
 * Records what a player actually paid for each catalogue piece they place, and refunds exactly
 * that when the piece is removed. The PlacePiece prefix stores the chosen piece and the frame
 * number. SetCreator marks each new player-placed piece's ZDO with the empty receipt and, when it
 * matches that placement in the same frame, remembers the ZDO. ConsumeResources measures how much
 * the inventory shrinks around the payment and writes that as the receipt. DropResources replaces
 * the game's refund for these pieces and clears the receipt once it has been paid out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;
// The ZDO keeps its own invoice; the fixed table is only lineage for old
// floors. A receipt always writes a nonblank value, and harvest substitutes
// only its absence.
internal static class BuildReceipts
{
	internal const string Key = "zfwc_materials_paid";
	/// <summary>
	/// Receipts are comma-separated prefab:count pairs such as Wood:4,Stone:2, and this marker
	/// means nothing is owed.
	/// </summary>
	private const string Empty = "-";
	/// <summary>
	/// Maps a design id to a receipt string, read from an embedded tab-separated resource, and a
	/// repeated id makes Add throw.
	/// </summary>
	private static Dictionary<string, string> ReadHistorical() {
		using (var stream = typeof(BuildReceipts).Assembly.GetManifestResourceStream("Worldcraft.LegacyCosts"))
		using (var reader = new StreamReader(stream)) {
			var result = new Dictionary<string, string>();
			string line;
			while ((line = reader.ReadLine()) != null) {
				var row = line.Split('\t');
				result.Add(row[0], row[1]);
			}
			return result;
		}
	}
	private static readonly Dictionary<string, string> historical = ReadHistorical();
	/// <summary>
	/// These fields are shared by the patches below, and the frame number ties SetCreator and
	/// ConsumeResources to the PlacePiece call of the same frame.
	/// </summary>
	private static Piece selected;
	private static ZDO placed;
	private static int frame;
	private static bool placing;
	private static readonly Func<ZDO, bool> Cheated = AccessTools.MethodDelegate<Func<ZDO, bool>>(
		AccessTools.Method(AccessTools.TypeByName("CheatUtils"), "IsCheated", new[] { typeof(ZDO) }));
	[HarmonyPatch(typeof(Player), "PlacePiece")]
	private static class Placement
	{
		private static void Prefix(Player __instance, Piece piece) {
			BuildReceipts.selected = piece; BuildReceipts.placed = null; frame = UnityEngine.Time.frameCount;
			// Only the local player's placements of catalogue pieces are tracked.
			placing = __instance == Player.m_localPlayer && Catalogue.ByToken.ContainsKey(piece.m_name);
		}
		/// <summary>
		/// This runs even when PlacePiece throws, so the flag never lasts beyond the call.
		/// </summary>
		private static void Finalizer() { placing = false; }
	}
	[HarmonyPatch(typeof(Piece), "SetCreator")]
	private static class NewBuild
	{
		/// <summary>
		/// This is true only for a catalogue piece that has no creator yet, so setting the creator
		/// again on an existing piece leaves its receipt alone.
		/// </summary>
		private static void Prefix(Piece __instance, out bool __state) =>
			__state = Catalogue.ByToken.ContainsKey(__instance.m_name) && __instance.GetCreator() == 0L;
		private static void Postfix(Piece __instance, bool __state, ZNetView ___m_nview) {
			if (!__state || !Catalogue.ByToken.ContainsKey(__instance.m_name) || !___m_nview ||
			    !___m_nview.IsOwner() || !__instance.IsPlacedByPlayer()) return;
			var z = ___m_nview.GetZDO();
			// Writing the marker first means a piece whose payment is never recorded refunds
			// nothing, instead of falling back to the fixed table.
			z.Set(Key, Empty);
			if (placing && selected && selected.m_name == __instance.m_name && frame == UnityEngine.Time.frameCount)
				placed = z;
		}
	}
	[HarmonyPatch(typeof(Player), "ConsumeResources")]
	private static class Payment
	{
		[HarmonyPriority(Priority.High)]
		private static void Prefix(Player __instance, Piece.Requirement[] requirements, out int[] __state) {
			__state = null;
			// The check needs the very requirement array the selected piece holds, so other
			// spending in the same frame is not recorded.
			if (placed == null || !selected || frame != UnityEngine.Time.frameCount ||
			    requirements != selected.m_resources || __instance != Player.m_localPlayer) return;
			var inv = __instance.GetInventory();
			__state = requirements.Select(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name)).ToArray();
		}
		private static void Postfix(Player __instance, Piece.Requirement[] requirements, int[] __state) {
			if (__state == null || placed == null) return;
			var inv = __instance.GetInventory();
			var text = new List<string>();
			for (int i = 0; i < requirements.Length; i++) {
				var item = requirements[i].m_resItem;
				// Paid is how far the count fell: with 10 wood before and 6 after, the receipt
				// gets Wood:4. Items whose count did not fall are left out, and a payment that
				// took nothing writes the marker.
				int paid = __state[i] - inv.CountItems(item.m_itemData.m_shared.m_name);
				if (paid > 0) text.Add(item.name + ":" + paid);
			}
			placed.Set(Key, text.Count > 0 ? string.Join(",", text) : Empty);
			placed = null;
		}
	}
	[HarmonyPatch(typeof(Piece), "DropResources")]
	private static class Refund
	{
		private static bool Prefix(Piece __instance, ZNetView ___m_nview) {
			if (!Catalogue.ByToken.TryGetValue(__instance.m_name, out var design) || !__instance.IsPlacedByPlayer()) return true;
			// Only the owner spawns the refund, and other clients drop nothing.
			if (!___m_nview || !___m_nview.IsOwner()) return false;
			var z = ___m_nview.GetZDO();
			var paid = z.GetString(Key);
			// An empty string means no receipt was ever written. A free placement then refunds
			// nothing, and otherwise the historical row or, failing that, the design's full cost
			// is used.
			if (paid.Length == 0) {
				if (z.GetBool("zfwc_free_placement")) return false;
				if (!historical.TryGetValue(design.Id, out paid))
					paid = string.Join(",", design.Cost.Select(c => c.Key + ":" + c.Value));
			}
			if (paid == Empty) return false;
			// Drops appear at least 0.6 above the piece and at least 0.35 above the ground.
			var position = __instance.transform.position + UnityEngine.Vector3.up * Mathf.Max(0.6f, __instance.m_returnResourceHeightOffset);
			position.y = Mathf.Max(position.y, ZoneSystem.instance.GetGroundHeight(position) + .35f);
			foreach (var entry in paid.Split(',')) {
				var row = entry.Split(':');
				var drop = ObjectDB.instance.GetItemPrefab(row[0]).GetComponent<ItemDrop>();
				int remaining = int.Parse(row[1]);
				while (remaining > 0) {
					var data = drop.m_itemData.Clone();
					data.m_dropPrefab = drop.gameObject;
					// The refund is split into full stacks, so 70 owed with a maximum stack of 50
					// drops 50 and then 20.
					data.m_stack = Mathf.Min(remaining, data.m_shared.m_maxStackSize);
					data.m_cheated = Cheated(z) && !PlayerProfile.s_bypassCheatChecks;
					ItemDrop.DropItem(data, 0, position, Quaternion.identity);
					remaining -= data.m_stack;
				}
			}
			// Clearing the receipt makes any later DropResources call on the same ZDO drop
			// nothing.
			z.Set(Key, Empty);
			return false;
		}
	}
}
