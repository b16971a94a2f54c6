using System;
using System.IO;
using System.Linq;
using Ellavex.Worldcraft;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void ShortcutMigrationBacksUpOnlyTheLegacyDefault()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var legacy = Path.Combine(folder, "legacy.cfg");
        File.WriteAllText(legacy, "[Controls]\nSelectPieces = Mouse1 + LeftControl\n");
        Assert.True(ShortcutMigration.BackupLegacyDefault(legacy));
        Assert.Single(Directory.GetFiles(folder, "legacy.cfg.before-alt-selection-*.bak"));
        var migrated = Path.Combine(folder, "migrated.cfg");
        File.WriteAllText(migrated, "[Compatibility]\nSelectionShortcutVersion = 2\n[Controls]\nSelectPieces = Mouse1 + LeftControl\n");
        Assert.False(ShortcutMigration.BackupLegacyDefault(migrated));
        Assert.Empty(Directory.GetFiles(folder, "migrated.cfg.*.bak"));
    }

    [Fact]
    public void PluginStartAppliesEveryPatch()
    {
        new GameObject("BepInEx_Manager").AddComponent<WorldcraftPlugin>();
        var owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == WorldcraftPlugin.Guid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var patches = typeof(WorldcraftPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Any()).ToList();
        Assert.NotEmpty(patches);
        Assert.All(patches, t => Assert.Contains(t, owned));
    }
}
