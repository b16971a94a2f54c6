/*
 * Extends the build menu while the catalogue hammer is held, through one component per build UI
 * that builds its parts on the first Open. It adds a draggable title bar with a show-all toggle
 * and a scale slider, a scroll bar, scroll memory per tab, search, and lock badges. Each
 * ApplyLayout resets the panel to the position and scale recorded in Create, then applies the
 * saved scale and offset only when the hammer is held. Drag and CommitScale write the plugin
 * setting first and then rerun ApplyLayout. The static current field holds the instance last
 * opened, and Category and RefreshIcon act on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ellavex.Worldcraft;

/// <summary>
/// The hammer's own catalogue extras: a title bar with a show-all toggle and a scale slider, dragging,
/// a scroll bar, scroll positions per tab, search and lock marks. The layout reverts with the tool.
/// </summary>
public sealed class HammerMenu : MonoBehaviour
{
  /// <summary>
  /// Reflection handle to the build UI's private list of piece chips, walked by Search and
  /// RefreshIcon.
  /// </summary>
  static readonly AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> Buttons =
    AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");

  /// <summary>
  /// Delegate to the build UI's private navigation setup, rerun after Search changes which chips
  /// are active.
  /// </summary>
  static readonly Action<BuildUi> Navigation = AccessTools
    .MethodDelegate<Action<BuildUi>>(
      AccessTools.Method(typeof(BuildUi), "ConfigureButtonNavigation"));

  /// <summary>
  /// Folded word index per piece, built lazily by Search and cleared whenever the selected language
  /// changes.
  /// </summary>
  static readonly Dictionary<Piece, string> index = new Dictionary<Piece, string>();

  /// <summary>
  /// Language the index was built for. It is null until the first search, so that search always
  /// clears the index and relabels.
  /// </summary>
  static string language;
  static HammerMenu current;

  // Every colour used is pinned here rather than inherited, so the chips stay coherent everywhere.
  static readonly Color Background = new Color(0.115f, 0.100f, 0.085f, 0.97f);
  static readonly Color Gold = new Color(0.88f, 0.69f, 0.40f, 1f);
  static readonly Color Track = new Color(0.30f, 0.26f, 0.21f, 0.96f);

  /// <summary>
  /// Saved normalized scroll position per category key, where the key packs the tab into the high
  /// 32 bits and the tag into the low 32.
  /// </summary>
  readonly Dictionary<long, float> positions = new Dictionary<long, float>();
  /// <summary>
  /// long.MinValue means no category seen yet, so the first Category call saves nothing.
  /// </summary>
  long currentCategory = long.MinValue;
  BuildUi menu;
  RectTransform panel, header, viewport;
  Canvas canvas;
  /// <summary>
  /// The originals are captured once in Create, and ApplyLayout returns to them before scaling, so
  /// repeated layouts never compound.
  /// </summary>
  Vector2 originalPosition;
  Vector3 originalScale;
  ScrollRect scroll;
  TMP_Text toggleText, scaleText;
  HammerScale slider;
  bool restoreScroll;
  /// <summary>
  /// Screen size at the last layout, which LateUpdate compares to catch resolution changes.
  /// </summary>
  Vector2Int screen;
  float wantedPosition;

  /// <summary>
  /// True only when the catalogue hammer exists, a local player exists, and that player's build
  /// tool is the hammer.
  /// </summary>
  internal static bool IsHammer => Catalogue.Hammer && Player.m_localPlayer &&
                                   Player.m_localPlayer.GetBuildTool() == Catalogue.Hammer;

  internal static void Open(BuildUi ui, ScrollRect grid, RectTransform tabs)
  {
    var component = ui.GetComponent<HammerMenu>() ? ui.GetComponent<HammerMenu>() : ui.gameObject.AddComponent<HammerMenu>();
    // The header doubles as the built flag, so Create runs only on the first open.
    if (!component.header) component.Create(ui, grid, tabs);
    component.header.gameObject.SetActive(IsHammer);
    current = component;
    // While the slider is held, layout is left to CommitScale on release.
    if (!component.slider.Dragging) component.ApplyLayout();
    component.Labels();
  }

  void Create(BuildUi ui, ScrollRect grid, RectTransform tabs)
  {
    menu = ui;
    scroll = grid;
    // Resolved once rather than per drag, and cached for RectTransformUtility.
    canvas = ui.GetComponentInParent<Canvas>().rootCanvas;
    viewport = ui.transform as RectTransform;
    panel = tabs;
    while (panel && !grid.transform.IsChildOf(panel)) panel = panel.parent as RectTransform;
    if (!panel) panel = ui.transform as RectTransform;
    originalPosition = panel.anchoredPosition;
    originalScale = panel.localScale;

    header = Rect("Worldcraft title bar", panel);
    header.anchorMin = new Vector2(0f, 1f);
    header.anchorMax = Vector2.one;
    // A bottom pivot on the top edge puts the 34-unit bar just above the panel's rect, which is
    // why ApplyLayout allows 36 extra units of height.
    header.pivot = new Vector2(.5f, 0f);
    header.sizeDelta = new Vector2(0f, 34f);
    header.anchoredPosition = Vector2.zero;
    Image(header, Background);
    header.gameObject.AddComponent<HammerDrag>().Owner = this;
    var title = Label("ValhAllCraft", header, 0f, .25f);
    title.alignment = TextAlignmentOptions.MidlineLeft;

    var lid = Rect("Catalogue toggle", header);
    // Header widths: title 0–25%, toggle 25–69%, percentage 69–82%, slider 82–99.5%.
    Span(lid, .25f, .69f, 2f);
    var chevron = Image(lid, Track);
    var button = lid.gameObject.AddComponent<Button>();
    button.targetGraphic = chevron;
    toggleText = Label("", lid, 0f, 1f);
    // RecipeVisibility reads ShowAll when the available pieces are next updated, and Labels
    // redraws the mark straight away.
    button.onClick.AddListener(() => { WorldcraftPlugin.ShowAll.Value = !WorldcraftPlugin.ShowAll.Value; Labels(); });

    scaleText = Label("", header, .69f, .82f);
    var track = Rect("Scale", header);
    Span(track, .82f, .995f, 3f);
    var trackLine = Rect("Track", track);
    trackLine.anchorMin = new Vector2(0f, .4f);
    trackLine.anchorMax = new Vector2(1f, .6f);
    trackLine.offsetMin = Vector2.zero;
    trackLine.offsetMax = Vector2.zero;
    Image(trackLine, Track);
    var handle = Rect("Handle", track);
    handle.sizeDelta = new Vector2(12f, 0f);
    var handleImage = Image(handle, Gold);
    slider = track.gameObject.AddComponent<HammerScale>();
    slider.handleRect = handle;
    slider.targetGraphic = handleImage;
    // Scale runs from 60% to 150% of the panel's original scale.
    slider.minValue = 0.6f;
    slider.maxValue = 1.5f;
    slider.Owner = this;
    // Set without notify, so the initial value does not fire the listener and commit.
    slider.SetValueWithoutNotify(WorldcraftPlugin.Scale.Value);
    slider.onValueChanged.AddListener(_ =>
    {
      // One resize per release, not one per step: each reflows it again. The percentage stays live.
      if (slider.Dragging) Labels();
      else CommitScale();
    });

    // A scroll bar on the right edge, for grids that come without one.
    if (!grid.verticalScrollbar)
    {
      // A 15-unit strip on the grid's right edge, inset one unit top and bottom.
      var bar = Rect("Worldcraft scroll", grid.transform);
      bar.anchorMin = new Vector2(1f, 0f);
      bar.anchorMax = Vector2.one;
      bar.pivot = new Vector2(1f, .5f);
      bar.offsetMin = new Vector2(-15f, 1f);
      bar.offsetMax = new Vector2(0f, -1f);
      Image(bar, Background);
      var gripRect = Rect("Handle", bar);
      var grip = Image(gripRect, Gold);
      var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
      scrollbar.targetGraphic = grip;
      scrollbar.handleRect = gripRect;
      scrollbar.direction = Scrollbar.Direction.BottomToTop;
      grid.verticalScrollbar = scrollbar;
      // The viewport is narrowed by 16 units so chips do not sit under the bar, but only when the
      // viewport is a separate child.
      if (grid.viewport && grid.viewport != grid.transform)
        grid.viewport.offsetMax -= new Vector2(16f, 0f);
    }
    grid.vertical = true;
    grid.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
  }

  /// <summary>
  /// Creates a child rect stretched to fill its parent. Callers then narrow it with Span or
  /// anchors.
  /// </summary>
  static RectTransform Rect(string name, Transform parent)
  {
    var done = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
    done.SetParent(parent, false);
    done.anchorMin = Vector2.zero;
    done.anchorMax = Vector2.one;
    done.offsetMin = done.offsetMax = Vector2.zero;
    return done;
  }

  static Image Image(RectTransform rect, Color color)
  {
    var result = rect.gameObject.AddComponent<Image>();
    result.color = color;
    return result;
  }

  /// <summary>
  /// Anchors across the horizontal fraction left to right at full height, inset by margin at the
  /// sides and 2 units at the top and bottom.
  /// </summary>
  static void Span(RectTransform rect, float left, float right, float margin)
  {
    rect.anchorMin = new Vector2(left, 0f);
    rect.anchorMax = new Vector2(right, 1f);
    rect.offsetMin = new Vector2(margin, 2f);
    rect.offsetMax = new Vector2(-margin, -2f);
  }

  /// <summary>
  /// Text auto-sizes between 9 and 15 and takes the HUD description font. raycastTarget is off so
  /// clicks reach the button or drag handler underneath.
  /// </summary>
  static TMP_Text Label(string text, RectTransform parent, float left, float right)
  {
    var rect = Rect("Label", parent);
    Span(rect, left, right, 4f);
    var result = rect.gameObject.AddComponent<TextMeshProUGUI>();
    result.font = Hud.instance.m_pieceDescription.font;
    result.fontSize = 15f;
    result.enableAutoSizing = true;
    result.fontSizeMin = 9f;
    result.fontSizeMax = 15f;
    result.alignment = TextAlignmentOptions.Center;
    result.color = Color.white;
    result.raycastTarget = false;
    result.text = text;
    return result;
  }

  void Labels()
  {
    // Returns early when called before Create, for example from a search before the first open.
    if (!toggleText) return;
    toggleText.text = (WorldcraftPlugin.ShowAll.Value ? "[×]  " : "[ ]  ") + Words.Local("$wc_all");
    // For example, a slider value of 0.85 shows as 85%.
    scaleText.text = Words.Local("$wc_scale") + " " + Mathf.RoundToInt(slider.value * 100f) + "%";
  }

  internal void CommitScale()
  {
    // Skips when nothing changed, such as a click that leaves the value where it was.
    if (!slider || Mathf.Approximately(WorldcraftPlugin.Scale.Value, slider.value)) return;
    WorldcraftPlugin.Scale.Value = slider.value;
    ApplyLayout();
    Labels();
  }

  void ApplyLayout()
  {
    if (!panel) return;
    var held = IsHammer;
    // The reset comes first, so dropping the hammer leaves the stock layout.
    panel.localScale = originalScale;
    panel.anchoredPosition = originalPosition;
    if (!held) return;

    // Largest scale that still fits. For example, with a 1920×1080 viewport and an 800×600 panel
    // at scale 1, min(2.4, 1080/636 ≈ 1.70) = 1.70, so the slider's 1.5 wins. Max(1) guards
    // against a zero-sized panel.
    var roomToGrow = Mathf.Min(viewport.rect.width / Mathf.Max(1f, panel.rect.width * Mathf.Abs(originalScale.x)),
      viewport.rect.height / Mathf.Max(1f, (panel.rect.height + 36f) * Mathf.Abs(originalScale.y)));
    panel.localScale = originalScale * Mathf.Min(WorldcraftPlugin.Scale.Value, roomToGrow);
    panel.anchoredPosition = originalPosition + WorldcraftPlugin.Offset.Value;

    // Kept on screen. The title bar counts too, so grabbing it can always bring the panel back.
    var corners = new Vector3[4];
    // Corner 0 is the bottom-left and corner 2 is the top-right, both converted into viewport
    // space.
    panel.GetWorldCorners(corners);
    var bottomLeft = viewport.InverseTransformPoint(corners[0]);
    var topRight = viewport.InverseTransformPoint(corners[2]);
    header.GetWorldCorners(corners);
    // The header sits outside the panel's rect, so its top edge sets the upper bound.
    topRight.y = Mathf.Max(topRight.y, viewport.InverseTransformPoint(corners[2]).y);
    // For example, if the panel's left edge is 30 units past xMin, fix.x is +30. An overhang on
    // the right gives a negative term instead.
    var fix = new Vector2(
      Mathf.Max(0f, viewport.rect.xMin - bottomLeft.x) + Mathf.Min(0f, viewport.rect.xMax - topRight.x),
      Mathf.Max(0f, viewport.rect.yMin - bottomLeft.y) + Mathf.Min(0f, viewport.rect.yMax - topRight.y));
    // Only the panel moves, not the saved offset. The next Drag reads the clamped
    // anchoredPosition, so the clamp is saved then.
    panel.position += viewport.TransformVector(fix);
    screen = new Vector2Int(Screen.width, Screen.height);
  }

  /// <summary>
  /// Converts a screen-space pointer delta into the panel parent's units by mapping the screen
  /// origin and the delta, then taking the difference.
  /// </summary>
  internal void Drag(Vector2 delta)
  {
    // Measured in the panel's own parent, so a move under a larger zoom travels as far.
    var parent = panel.parent as RectTransform;
    // Screen space overlay has no camera.
    var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Vector2.zero, camera, out var anchor) ||
        !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, delta, camera, out var dragged)) return;
    // New offset = the current offset as shown (clamp included) + the local delta.
    WorldcraftPlugin.Offset.Value = panel.anchoredPosition - originalPosition + dragged - anchor;
    ApplyLayout();
  }

  void LateUpdate()
  {
    // Runs only while the header is active, that is, with the hammer held.
    if (!header || !header.gameObject.activeSelf) return;
    // Picked up again when a resize arrives while a drag is still in flight, rather than lost.
    if (!slider.Dragging && (screen.x != Screen.width || screen.y != Screen.height)) ApplyLayout();
    // Applied in LateUpdate, after ForceUpdateCanvases rebuilds the grid for the new tab.
    // StopMovement cancels inertia that would carry it off the restored spot.
    if (restoreScroll)
    {
      Canvas.ForceUpdateCanvases();
      scroll.StopMovement();
      scroll.verticalNormalizedPosition = wantedPosition;
      restoreScroll = false;
    }
  }

  internal static void Category(int tab, int tag)
  {
    if (!IsHammer || !current || !current.scroll) return;
    // The uint cast stops a negative tag from sign-extending into the tab bits. For example, tab 2
    // and tag -1 give 0x2_FFFFFFFF.
    var key = ((long)tab << 32) | (uint)tag;
    // The same category again keeps the current scroll and schedules nothing.
    if (current.currentCategory == key) return;
    if (current.currentCategory != long.MinValue)
      current.positions[current.currentCategory] = current.scroll.verticalNormalizedPosition;
    current.currentCategory = key;
    current.restoreScroll = true;
    // Unseen categories start at 1, the top of the list.
    current.wantedPosition = current.positions.TryGetValue(key, out var held) ? held : 1f;
  }

  internal static void Search(BuildUi ui, string text)
  {
    var current = Localization.instance.GetSelectedLanguage();
    if (language != current)
    {
      language = current;
      index.Clear();
      if (HammerMenu.current) HammerMenu.current.Labels();
    }
    // An empty search gives no terms, so All is true, every chip shows, and no icons are
    // requested.
    var terms = Words.Fold(text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    foreach (var button in Buttons(ui))
    {
      var piece = button.Piece;
      if (!piece) continue;
      if (!index.TryGetValue(piece, out var words)) index[piece] = words = Words.Index(piece);
      // Each term must be a substring of the piece's folded index or of one of the chip's
      // localized search terms.
      var show = terms.All(t => words.Contains(t) ||
                                button.LocalizedSearchTerms.Any(s => s.Contains(t)));
      if (show && terms.Length > 0) WorldcraftPlugin.RequestIcon(piece, true);
      // Toggled only on change, so chips that already match are not reactivated.
      if (button.gameObject.activeSelf != show) button.gameObject.SetActive(show);
    }
    Navigation(ui);
  }

  /// <summary>
  /// Puts the piece's current icon on every chip that shows it.
  /// </summary>
  internal static void RefreshIcon(Piece p)
  {
    if (!current || !current.menu) return;
    foreach (var button in Buttons(current.menu))
      if (button.Piece == p) Icon(button).sprite = p.m_icon;
  }

  /// <summary>
  /// Locked recipes stay in the window, marked with a cross.
  /// </summary>
  internal static void Mark(BuildUiPieceButton button)
  {
    var piece = button.Piece;
    var badge = button.transform.Find("Worldcraft lock");
    // Only catalogue pieces that CanSelect refuses are locked. Other pieces never get a badge
    // shown.
    var locked = Catalogue.Pieces.ContainsKey(piece) && !Knowledge.CanSelect(Player.m_localPlayer, piece);
    // The badge is created once and found again by its name on later refreshes.
    if (locked && !badge)
    {
      var rect = Rect("Worldcraft lock", button.transform);
      // A 17-unit square pinned to the chip's top-right corner.
      rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, 1f);
      rect.sizeDelta = new Vector2(17f, 17f);
      Image(rect, Background).raycastTarget = false;
      Label("×", rect, 0f, 1f).color = Gold;
      badge = rect;
    }
    if (badge) badge.gameObject.SetActive(locked);
    WorldcraftPlugin.RequestIcon(piece, false);
  }

  static readonly AccessTools.FieldRef<BuildUiPieceButton, Image> Icon =
    AccessTools.FieldRefAccess<BuildUiPieceButton, Image>("m_icon");
}
