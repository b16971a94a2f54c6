/*
 * Loads two tab-separated translation tables from embedded resources. It folds a piece's names,
 * materials, family labels and tags into one lowercase, accent-free search string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ellavex.Worldcraft;

static partial class Words
{
  internal static readonly string[] Languages =
    { "English", "French", "Russian", "Chinese", "Chinese_Trad", "German", "Spanish" };

  /// <summary>
  /// These must stay below Languages, because static initializers run in textual order and
  /// ReadTable compares against it.
  /// </summary>
  static readonly Dictionary<string, string[]> Labels = ReadTable("ValhAllCraft.Interface");
  static readonly Dictionary<string, string[]> Names = ReadTable("ValhAllCraft.PieceNames");
  static Dictionary<string, string[]> ReadTable(string resource)
  {
    using var stream = typeof(Words).Assembly.GetManifestResourceStream(resource);
    using var reader = new StreamReader(stream);
    // The header's first column is the key column, and the rest must list Languages in exactly
    // this order.
    if (!reader.ReadLine().Split('\t').Skip(1).SequenceEqual(Languages))
      throw new InvalidDataException("Unexpected language columns in " + resource);
    var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
    for (string line; (line = reader.ReadLine()) != null;)
    {
      string[] columns = line.Split('\t');
      // Each row needs its key plus seven non-blank translations, eight columns in all. Add below
      // also rejects a repeated key.
      if (columns.Length != Languages.Length + 1 || columns.Any(string.IsNullOrWhiteSpace))
        throw new InvalidDataException("Incomplete translation in " + resource + " for " + columns[0]);
      table.Add(columns[0], columns.Skip(1).ToArray());
    }
    return table;
  }

  internal static string Local(string token) =>
    Localization.instance != null ? Localization.instance.Localize(token) : token;

  /// <summary>
  /// Decomposition splits accented letters from their marks, which are dropped, and every other
  /// non-letter or non-digit becomes a space: "Épée-Bois" folds to "epee bois".
  /// </summary>
  internal static string Fold(string text)
  {
    var output = new StringBuilder(text.Length);
    foreach (char value in text.Normalize(NormalizationForm.FormD).ToLowerInvariant())
      if (char.GetUnicodeCategory(value) != System.Globalization.UnicodeCategory.NonSpacingMark)
        output.Append(char.IsLetterOrDigit(value) ? value : ' ');
    return output.ToString();
  }

  internal static string Index(Piece piece)
  {
    var words = new List<string> { Local(piece.m_name) };
    foreach (var requirement in piece.m_resources)
      if (requirement.m_resItem)
        words.Add(Local(requirement.m_resItem.m_itemData.m_shared.m_name));
    if (Catalogue.Pieces.TryGetValue(piece, out Design design))
    {
      words.AddRange(new[] { design.English, design.French, design.Source });
      if (Names.TryGetValue(design.Id, out string[] names)) words.AddRange(names);
      // Every design family needs both a wc_family_ and a wc_search_ row, and a missing one throws
      // here.
      words.AddRange(Labels["wc_family_" + design.Family]);
      words.AddRange(Labels["wc_search_" + design.Family]);
      if (piece.GetComponent<Fermenter>()) words.AddRange(Labels["wc_search_fermenter"]);
      // A flag counts when it shares a bit with Tags, adding both its enum name and its localized
      // tag.
      foreach (Piece.UsageTagFlags flag in Enum.GetValues(typeof(Piece.UsageTagFlags)))
        if ((design.Tags & flag) != 0) { words.Add(flag.ToString()); words.Add(Local("$tag_" + flag.ToString().ToLowerInvariant())); }
      if (design.Tags.HasFlag(Piece.UsageTagFlags.Torch)) words.AddRange(Labels["wc_search_lighting"]);
      if (design.Tags.HasFlag(Piece.UsageTagFlags.Door)) words.AddRange(Labels["wc_search_doors"]);
    }
    return Fold(string.Join(" ", words));
  }
}
