/*
 * Checks start-up behaviour. A config file is backed up only while it still holds the legacy
 * shortcut default. Every Harmony patch class in the plugin assembly must be applied under the
 * plugin's Guid. Each design row must be registered on the hammer and in the net scene, and text
 * must follow the chosen language. The assembly attribute turns off xUnit's parallel runs for the
 * whole test assembly, so tests that share the started world and static settings run one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using Ellavex.Worldcraft;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void ShortcutMigrationBacksUpOnlyTheLegacyDefault()
    {
        // Each run gets its own temporary folder, so the backup pattern counts only files made
        // here.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var legacy = Path.Combine(folder, "legacy.cfg");
        File.WriteAllText(legacy, "[Controls]\nSelectPieces = Mouse1 + LeftControl\n");
        Assert.True(ShortcutMigration.BackupLegacyDefault(legacy));
        Assert.Single(Directory.GetFiles(folder, "legacy.cfg.before-alt-selection-*.bak"));
        var migrated = Path.Combine(folder, "migrated.cfg");
        // The same binding under SelectionShortcutVersion = 2 counts as already migrated: no
        // backup is written and the call returns false.
        File.WriteAllText(migrated, "[Compatibility]\nSelectionShortcutVersion = 2\n[Controls]\nSelectPieces = Mouse1 + LeftControl\n");
        Assert.False(ShortcutMigration.BackupLegacyDefault(migrated));
        Assert.Empty(Directory.GetFiles(folder, "migrated.cfg.*.bak"));
    }

    [Fact]
    public void PluginStartAppliesEveryPatch()
    {
        World.Start();
        // Gathers the declaring type of every prefix, postfix, transpiler and finalizer whose
        // owner is the plugin's Guid, across all patched methods.
        var owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == WorldcraftPlugin.Guid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Any type in the plugin assembly with a HarmonyPatch attribute must appear among those
        // owners, or the test fails.
        var patches = typeof(WorldcraftPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Any()).ToList();
        Assert.NotEmpty(patches);
        Assert.All(patches, t => Assert.Contains(t, owned));
    }

    [Fact]
    public void CatalogueRegistersEveryRowOnTheHammerAndInTheScene()
    {
        World.Start();
        var hammer = World.Hammer.m_itemData.m_shared.m_buildPieces.m_pieces;
        // One catalogue entry for each row that Design.Read returns.
        Assert.Equal(Design.Read().Count(), Catalogue.Entries.Count);
        Assert.All(Catalogue.Entries, p => Assert.Contains(p.gameObject, hammer));
        Assert.All(Catalogue.Entries, p => Assert.Same(p.gameObject, ZNetScene.instance.GetPrefab(p.name)));
        // After a second Register, the hammer must still hold one matching piece per entry, so
        // registering again adds no duplicates.
        Catalogue.Register(ZNetScene.instance);
        Assert.Equal(Catalogue.Entries.Count, hammer.Count(o => Catalogue.Pieces.ContainsKey(o.GetComponent<Piece>())));
        Assert.Same(ZNetScene.instance.GetPrefab("piece_stonecutter").GetComponent<CraftingStation>(), Catalogue.ByToken["$zfwc_stone_block"].BuildStation);
    }

    [Fact]
    public void LabelsAndPieceNamesShowInTheChosenLanguage()
    {
        World.Start();
        var bench = Catalogue.Entries.First(p => Catalogue.Pieces[p].Id == "viking_bench");
        Assert.Equal("Long bench", Words.Local(bench.m_name));
        Localization.instance.SetLanguage("German");
        // finally switches back to English so later tests read English text.
        try { Assert.Equal("Lange Bank", Words.Local(bench.m_name)); Assert.Equal("Größe", Words.Local("$wc_scale")); }
        finally { Localization.instance.SetLanguage("English"); }
    }
}
