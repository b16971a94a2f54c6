/*
 * Loads the piece catalogue from an embedded tab-separated resource and turns each row into a
 * hammer piece. Design.Read parses rows lazily. Register builds every design once through Source
 * and Named, and files each created piece in the lookup tables. On every call it also adds the
 * pieces to the scene's prefab list and to the hammer's piece table. Named and Source cache their
 * lookups, so designs that share a model or an item resolve it once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Ellavex.Worldcraft;

internal sealed class Design
{
	internal string Id, Child, Family, Gate, Station, English, French, Source, NativeExtensionName;
	internal AssetID Asset;
	internal CraftingStation BuildStation;
	internal Piece.UsageTagFlags Tags;
	internal KeyValuePair<string, int>[] Cost;
	internal string PrefabName => "ZFWC_" + Id;
	internal string Token => "zfwc_" + Id;
	/// <summary>
	/// Parses one cost field such as Wood:4 using the invariant culture, and a field without a
	/// colon throws.
	/// </summary>
	private static KeyValuePair<string, int> CostEntry(string field) {
		var part = field.Split(':');
		return new KeyValuePair<string, int>(part[0], int.Parse(part[1], System.Globalization.CultureInfo.InvariantCulture));
	}
	internal static IEnumerable<Design> Read() {
		using (var stream = typeof(Design).Assembly.GetManifestResourceStream("Worldcraft.Catalogue"))
		using (var reader = new StreamReader(stream)) {
			// The first line is a header and is skipped.
			reader.ReadLine();
			string line;
			while ((line = reader.ReadLine()) != null) {
				var columns = line.Split('\t');
				// A row without exactly 11 columns or a parseable asset id throws with the row
				// text. Because Read is an iterator, this happens in Register's foreach, outside
				// the per-design try, and stops the loop.
				if (columns.Length != 11 || !AssetID.TryParse(columns[1], out var asset)) throw new InvalidDataException(line);
				yield return new Design { Id = columns[0], Asset = asset, Child = columns[2], Family = columns[3], Gate = columns[4],
					Tags = (Piece.UsageTagFlags)Enum.Parse(typeof(Piece.UsageTagFlags), columns[5]),
					Cost = columns[6].Split(',').Select(CostEntry).ToArray(),
					Station = columns[7], English = columns[8], French = columns[9],
					Source = Path.GetFileNameWithoutExtension(columns[10]) };
			}
		}
	}
}

internal static class Catalogue
{
	internal static readonly Dictionary<Piece, Design> Pieces = new Dictionary<Piece, Design>();
	internal static readonly Dictionary<string, Design> ByToken = new Dictionary<string, Design>(StringComparer.Ordinal);
	/// <summary>
	/// Arrays compare by reference, so membership identifies the exact requirement arrays given to
	/// created pieces.
	/// </summary>
	internal static readonly HashSet<Piece.Requirement[]> Costs = new HashSet<Piece.Requirement[]>();
	internal static readonly List<Piece> Entries = new List<Piece>();
	private static readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>(StringComparer.Ordinal);
	private static readonly Dictionary<AssetID, GameObject> models = new Dictionary<AssetID, GameObject>();
	internal static PieceTable Hammer;
	private static bool built;

	internal static GameObject Named(string name) {
		// A cached object that Unity has since destroyed tests false and is looked up again.
		if (named.TryGetValue(name, out var cached) && cached) return cached;
		// Lookup goes to item prefabs first, then scene prefabs, then Jotunn's prefab manager. A
		// miss returns null and is not cached.
		GameObject result = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
		if (!result && ZNetScene.instance) result = ZNetScene.instance.GetPrefab(name);
		if (!result) result = PrefabManager.Instance.GetPrefab(name);
		if (result) named[name] = result;
		return result;
	}
	internal static GameObject Source(Design design) {
		// Models are cached per asset id, with the soft reference tried first and the named source
		// prefab as the fallback.
		if (!models.TryGetValue(design.Asset, out var model)) {
			var soft = new SoftReference<GameObject>(design.Asset);
			soft.Load();
			model = soft.Asset;
			if (!model) model = Named(design.Source);
			if (!model) throw new InvalidDataException("Missing source " + design.Source);
			models.Add(design.Asset, model);
		}
		// An empty child path returns the whole model, and otherwise Transform.Find resolves the
		// path below the model root.
		if (design.Child.Length == 0) return model;
		var child = model.transform.Find(design.Child);
		if (!child) throw new InvalidDataException("Missing child " + design.Child);
		return child.gameObject;
	}
	internal static void Register(ZNetScene scene) {
		var hammerItem = Named("Hammer")?.GetComponent<ItemDrop>();
		if (!hammerItem || !hammerItem.m_itemData.m_shared.m_buildPieces) throw new InvalidOperationException("Hammer table unavailable");
		Hammer = hammerItem.m_itemData.m_shared.m_buildPieces;
		// Designs are built only on the first call, and later calls only register the existing
		// pieces again.
		if (!built) {
			int skipped = 0;
			foreach (var d in Design.Read()) {
				GameObject created = null;
				try {
					var model = Source(d);
					var requirements = d.Cost.Select(entry => new Piece.Requirement {
						m_resItem = Named(entry.Key)?.GetComponent<ItemDrop>() ?? throw new InvalidDataException(entry.Key),
						m_amount = entry.Value, m_amountPerLevel = 0, m_recover = true }).ToArray();
					var station = Named(d.Station)?.GetComponent<CraftingStation>() ?? throw new InvalidDataException(d.Station);
					d.BuildStation = station;
					created = Replica.Create(d, model, requirements, station);
					var piece = created.GetComponent<Piece>();
					// A repeated token throws here, before the piece is listed.
					ByToken.Add(piece.m_name, d);
					Pieces.Add(piece, d);
					Entries.Add(piece);
					Costs.Add(requirements);
				} catch (Exception error) {
					// A failure in one design destroys its partly created object and skips only
					// that design.
					if (created) UnityEngine.Object.Destroy(created);
					skipped++;
					WorldcraftPlugin.Log.LogWarning("Skipped " + d.Id + ": " + error.Message);
				}
			}
			built = true;
			WorldcraftPlugin.Log.LogInfo($"Catalogue: {Entries.Count} recipes, {skipped} unavailable.");
		}
		// Prefab names already in the scene are compared by stable hash and not added again, so
		// repeated calls do not duplicate prefabs.
		var seen = new HashSet<int>(scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs).Where(o => o)
			.Select(o => o.name.GetStableHashCode()));
		foreach (var entry in Entries) {
			var prefab = entry.gameObject;
			if (seen.Add(prefab.name.GetStableHashCode())) scene.m_prefabs.Add(prefab);
			// The hammer table is likewise kept free of duplicates across calls.
			if (!Hammer.m_pieces.Contains(prefab)) Hammer.m_pieces.Add(prefab);
		}
	}
}
