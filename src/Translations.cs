/*
 * Hands the two translation tables to the localization, one dictionary per language: interface labels
 * under their own keys and piece names under each design's token.
 */
using System.Linq;
using Jotunn.Managers;

namespace Ellavex.Worldcraft;

static partial class Words
{
  internal static void Register()
  {
    var localization = LocalizationManager.Instance.GetLocalization();
    for (int i = 0; i < Languages.Length; i++)
      localization.AddTranslation(Languages[i], Labels.Select(row => (row.Key, row.Value))
        .Concat(Names.Select(row => ("zfwc_" + row.Key, row.Value))).ToDictionary(row => row.Item1, row => row.Item2[i]));
  }
}
