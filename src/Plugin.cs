/*
 * Sets up the mod and drives its per-frame work. Awake binds the client and admin-only settings,
 * creates an inactive template container, registers translations and applies every Harmony patch
 * in the assembly. Update polls Knowledge once a second and refreshes the hammer list when it
 * reports a change. It then renders at most one queued catalogue icon per frame while the build
 * menu is open. RequestIcon feeds that queue, and ZNetScene.Awake is patched so the catalogue
 * registers before the original Awake runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Extensions;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace Ellavex.Worldcraft;

[BepInPlugin(Guid, "ValhAllCraft", "0.1.10")]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class WorldcraftPlugin : BaseUnityPlugin
{
  public const string Guid = "Ellavex.Worldcraft";
  internal static ManualLogSource Log;
  /// <summary>
  /// The linked list holds render order, and the node map lets a queued piece move to the front in
  /// constant time. The rendered set marks pieces already attempted so none is queued twice.
  /// </summary>
  readonly static LinkedList<Piece> iconQueue = new();
  readonly static Dictionary<Piece, LinkedListNode<Piece>> queued = new();
  readonly static HashSet<Piece> rendered = new();
  readonly static Action<Player> RefreshPieces =
    AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));
  internal static Transform Templates;
  internal static ConfigEntry<bool> ShowAll, FunctionalProps;
  internal static ConfigEntry<bool> RequireStation, RestrictPlacement, StructuralPhysics;
  internal static ConfigEntry<bool> MassRepair, MovePieces, RemoveSelection;
  internal static ConfigEntry<KeyboardShortcut> SelectKey, MoveKey, RemoveKey, CancelKey;
  internal static ConfigEntry<float> Scale, MoveHoldSeconds;
  internal static ConfigEntry<Vector2> Offset;

  void Awake()
  {
    // Binds a Gameplay rule marked admin-only for configuration managers.
    ConfigEntry<bool> Rule(string key, bool initial, string description) =>
      Config.Bind("Gameplay", key, initial, new ConfigDescription(description, null,
        new ConfigurationManagerAttributes { IsAdminOnly = true }));
    Log = Logger;
    // Runs before SelectPieces is bound, and its result decides whether that binding is reset to
    // the Alt plus left-click default.
    bool migrateSelectKey = ShortcutMigration.BackupLegacyDefault(Config.ConfigFilePath);
    if (!AssetManager.Instance.IsReady()) Runtime.MakeAllAssetsLoadable();
    var container = new GameObject("ValhAllCraft templates");
    container.transform.SetParent(transform, false);
    // Anything parented under Templates stays inactive in the hierarchy while this container is
    // inactive.
    container.SetActive(false);
    Templates = container.transform;
    ShowAll = Config.Bind("Catalogue", "ShowAllModRecipes", false, "Show locked ValhAllCraft recipes in their hammer categories.");
    FunctionalProps = Config.Bind("Gameplay", "FunctionalWorldProps", false,
      new ConfigDescription("Use beds, standalone and built-in seats, fires, cooking racks, tankards and Dvergr fermenters on ValhAllCraft pieces. The server controls this option.", null,
        new ConfigurationManagerAttributes { IsAdminOnly = true }));
    RequireStation = Rule("RequireBuildStation", true, "Require the recipe's crafting station when building with the hammer.");
    RestrictPlacement = Rule("RestrictPlacement", true, "Apply normal location, dungeon, terrain, biome and clearance restrictions. Disable to build at world monuments, boss sites and in dungeons; player ward permissions still apply.");
    StructuralPhysics = Rule("StructuralPhysics", true, "Apply structural stability to player-built hammer pieces, including vanilla. Disable to build without support. Changes also affect existing builds.");
    MassRepair = Rule("MassRepair", false, "Repair connected player-built pieces with one normal hammer repair action.");
    MovePieces = Rule("MoveSelectedPieces", false, "Allow players holding a hammer to select and move existing pieces.");
    RemoveSelection = Rule("RemoveSelectedPieces", false, "Allow players holding a hammer to dismantle their selection using normal material refunds.");
    SelectKey = Config.Bind("Controls", "SelectPieces", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt), "Add or remove the aimed piece from the selection while holding the hammer.");
    if (migrateSelectKey) SelectKey.Value = new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt);
    // Rewritten to 2 on every start.
    Config.Bind("Compatibility", "SelectionShortcutVersion", 2, "Tracks the one-time default shortcut migration; personal bindings are preserved after migration.").Value = 2;
    MoveKey = Config.Bind("Controls", "MoveSelection", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftAlt), "Hold for MoveHoldSeconds to start the preview. Then release the mouse button and keep the shortcut modifiers held. Release the modifiers to place. With no modifier, keep the main key held.");
    MoveHoldSeconds = Config.Bind("Controls", "MoveHoldSeconds", 3f,
      new ConfigDescription("Hold duration before moving the selection, in seconds.", new AcceptableValueRange<float>(.1f, 10f)));
    RemoveKey = Config.Bind("Controls", "RemoveSelection", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt), "Dismantle the selected pieces.");
    CancelKey = Config.Bind("Controls", "CancelSelection", new KeyboardShortcut(KeyCode.Escape), "Cancel a preview or clear the selection.");
    RequireStation.SettingChanged += (_, _) => BuildRules.ApplyStations();
    Scale = Config.Bind("Hammer", "Scale", 1f,
      new ConfigDescription("Size of the hammer interface.", new AcceptableValueRange<float>(.6f, 1.5f)));
    Offset = Config.Bind("Hammer", "Position", Vector2.zero, "Position offset of the hammer menu.");
    Words.Register();
    // Settings are bound before patching, since patched code such as RequiresSupport reads them.
    new Harmony(Guid).PatchAll(typeof(WorldcraftPlugin).Assembly);
    ShowAll.SettingChanged += (_, _) => Refresh();
  }

  float nextDiscovery;

  internal static void Refresh()
  {
    // Needs a local player with a build tool and a loaded zone system.
    if (!Player.m_localPlayer || !Player.m_localPlayer.GetBuildTool() || !ZoneSystem.instance) return;
    RefreshPieces(Player.m_localPlayer);
    // Reopens an open build menu so it shows the refreshed list.
    if (Hud.InBuildUi()) Hud.instance.m_buildUi.OpenBuildMenu();
  }

  internal static void RequestIcon(Piece p, bool prioritize = false)
  {
    // Only catalogue pieces not yet attempted enter the queue.
    if (!Catalogue.Pieces.ContainsKey(p) || rendered.Contains(p)) return;
    if (queued.TryGetValue(p, out LinkedListNode<Piece> node))
    {
      // A repeated request keeps its place unless it is prioritized, which moves it to the front;
      // for example, queue A, B, C with C prioritized becomes C, A, B.
      if (prioritize && node != iconQueue.First) { iconQueue.Remove(node); iconQueue.AddFirst(node); }
      return;
    }
    queued[p] = prioritize ? iconQueue.AddFirst(p) : iconQueue.AddLast(p);
  }

  void Update()
  {
    Player player = Player.m_localPlayer;
    if (!player || !ZoneSystem.instance) return;
    if (Time.unscaledTime >= nextDiscovery)
    {
      // Unscaled time keeps the one-second poll running while the game is paused or slowed.
      nextDiscovery = Time.unscaledTime + 1f;
      if (Knowledge.Poll(player)) Refresh();
    }
    // A null graphics device, as in a headless process, cannot render.
    if (iconQueue.Count == 0 || !Hud.InBuildUi() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
    Piece p = iconQueue.First.Value;
    iconQueue.RemoveFirst();
    queued.Remove(p);
    // The piece is marked rendered before the attempt, so a piece with no Visual child or a
    // failing render is not tried again.
    rendered.Add(p);
    try
    {
      Transform visual = p.transform.Find("Visual");
      if (!visual) return;
      // Renders an 80 by 80 pixel icon at the isometric angle.
      var request = new RenderManager.RenderRequest(visual.gameObject)
      {
        Rotation = RenderManager.IsometricRotation,
        Width = 80,
        Height = 80
      };
      Sprite icon = RenderManager.Instance.Render(request);
      // A null sprite leaves the existing icon in place.
      if (icon) { p.m_icon = icon; HammerMenu.RefreshIcon(p); }
    }
    catch (Exception e) { Log.LogDebug("Icon " + p.name + ": " + e.Message); }
  }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
static class RegisterWorldcraftPieces
{
  /// <summary>
  /// Priority.First runs this ahead of other prefixes on ZNetScene.Awake, and being a prefix it
  /// runs before the original method.
  /// </summary>
  [HarmonyPrefix, HarmonyPriority(Priority.First)]
  static void Register(ZNetScene __instance) => Catalogue.Register(__instance);
}
