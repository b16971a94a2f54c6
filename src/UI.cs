/*
 * Extends the game's build menu while the local player holds the catalogue's hammer. The
 * HammerOpen postfix creates or reuses a HammerMenu component on the BuildUi. That component adds
 * a draggable title bar above the tab panel, a show-all toggle, a gear menu with a scale slider
 * and server rule rows, and a scrollbar if the grid has none. ApplyLayout scales and offsets the
 * panel from saved config values, then clamps the panel and title bar inside the BuildUi rect. The
 * other patches reach the last opened menu through the static `current` field to filter search
 * results, remember scroll per tab and tag, badge and block locked pieces, and add lock text to
 * piece details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ellavex.Worldcraft
{
    public sealed class HammerMenu : MonoBehaviour
    {
        /// <summary>
        /// Field and method access to the BuildUi's private piece button list and its navigation
        /// rebuild, used after buttons are shown or hidden.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> Buttons = AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");
        private static readonly Action<BuildUi> Navigation = AccessTools.MethodDelegate<Action<BuildUi>>(AccessTools.Method(typeof(BuildUi), "ConfigureButtonNavigation"));
        /// <summary>
        /// Per-piece search text cache; Search clears it whenever the selected language changes, so
        /// stale translations are never matched.
        /// </summary>
        private static readonly Dictionary<Piece, string> index = new Dictionary<Piece, string>();
        private static string language;
        /// <summary>
        /// Last menu passed to Open; the static hooks act on it and do nothing while it is unset.
        /// </summary>
        private static HammerMenu current;

        /// <summary>
        /// True only when the catalogue hammer exists, a local player exists, and that player's
        /// build tool is the hammer.
        /// </summary>
        internal static bool IsHammer => Catalogue.Hammer && Player.m_localPlayer && Player.m_localPlayer.GetBuildTool() == Catalogue.Hammer;

        private static readonly Color Background = new Color(0.115f, 0.100f, 0.085f, 0.97f);
        private static readonly Color Gold = new Color(0.880f, 0.690f, 0.400f, 1f);
        private static readonly Color Track = new Color(0.300f, 0.260f, 0.210f, 0.96f);

        private BuildUi menu;
        private RectTransform panel, header, viewport;
        private Canvas canvas;
        private Vector2 originalPosition;
        private Vector3 originalScale;
        private ScrollRect scroll;
        private TMP_Text toggleText, scaleText;
        private HammerScale slider;
        /// <summary>
        /// Saved vertical scroll per packed tab/tag key, filled when Category switches away from a
        /// category.
        /// </summary>
        private readonly Dictionary<long, float> positions = new Dictionary<long, float>();
        /// <summary>
        /// long.MinValue means no category yet, so the first Category call saves no position.
        /// </summary>
        private long currentCategory = long.MinValue;
        private bool restoreScroll, refreshRequirements;
        private Vector2Int screen;
        private float wantedPosition;
        private RectTransform gear, settings;
        /// <summary>
        /// Indexed by BuildRules.Rule cast from the row index; settingKeys must keep the same order
        /// and length.
        /// </summary>
        private readonly TMP_Text[] settingsLabels = new TMP_Text[7];
        private readonly string[] settingKeys = {
            "$wc_station", "$wc_placement", "$wc_physics", "$wc_furnishings", "$wc_mass_repair", "$wc_move_pieces", "$wc_remove_selection"
        };
        private string settingsLanguage;
        /// <summary>
        /// A 7-bit rule mask is at most 127, so -1 never matches and the first open always writes
        /// the labels.
        /// </summary>
        private int displayedRules = -1;

        /// <summary>
        /// The component is created once per BuildUi and reused. Layout is skipped while the slider
        /// is held, so reopening mid-drag does not commit an unfinished scale.
        /// </summary>
        internal static void Open(BuildUi ui, ScrollRect grid, RectTransform tabs)
        {
            HammerMenu menu = ui.GetComponent<HammerMenu>();
            if (!menu) menu = ui.gameObject.AddComponent<HammerMenu>();
            if (!menu.header) menu.Create(ui, grid, tabs);
            menu.header.gameObject.SetActive(IsHammer);
            current = menu;
            menu.UpdateSettingsAccess();
            if (!menu.slider.Dragging) menu.ApplyLayout();
            menu.Labels();
        }

        private void Create(BuildUi ui, ScrollRect grid, RectTransform tabs)
        {
            menu = ui;
            scroll = grid;
            canvas = ui.GetComponentInParent<Canvas>().rootCanvas;
            viewport = (RectTransform)ui.transform;
            panel = tabs;
            while (panel && !grid.transform.IsChildOf(panel)) panel = panel.parent as RectTransform;
            if (!panel) panel = viewport;
            // Captured once; ApplyLayout restores these before each scale, so repeated layouts
            // never compound the scale.
            originalPosition = panel.anchoredPosition;
            originalScale = panel.localScale;
            header = Rect("Worldcraft title bar", panel);
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = Vector2.one;
            // Bottom pivot on the top anchors places the 34-unit bar just outside the panel's top
            // edge, which ApplyLayout has to account for.
            header.pivot = new Vector2(0.5f, 0f);
            header.sizeDelta = new Vector2(0f, 34f);
            header.anchoredPosition = Vector2.zero;
            Image(header, Background);
            header.gameObject.AddComponent<HammerDrag>().Owner = this;
            Label("ValhAllCraft", header, 0f, 0.190f).alignment = TextAlignmentOptions.MidlineLeft;
            CreateSettings();

            RectTransform show = Rect("Catalogue toggle", header);
            // The toggle fills 25% to 99.5% of the bar; the title takes 0 to 19% and the gear 19%
            // to 25%.
            Span(show, 0.25f, 0.995f, 2);
            Image background = Image(show, Track);
            Button button = show.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            toggleText = Label("", show, 0f, 1f);
            button.onClick.AddListener(() =>
            {
                WorldcraftPlugin.ShowAll.Value = !WorldcraftPlugin.ShowAll.Value;
                Labels();
            });

            // A scrollbar is built only when the grid lacks one; the viewport is narrowed by 16
            // units to make room for the 15-unit bar.
            if (!grid.verticalScrollbar)
            {
                RectTransform scrollbar = Rect("Worldcraft scroll", grid.transform);
                scrollbar.anchorMin = new Vector2(1f, 0f);
                scrollbar.anchorMax = Vector2.one;
                scrollbar.pivot = new Vector2(1f, 0.5f);
                scrollbar.offsetMin = new Vector2(-15f, 1f);
                scrollbar.offsetMax = new Vector2(0f, -1f);
                Image(scrollbar, Background);
                RectTransform handle = Rect("Handle", scrollbar);
                Image knob = Image(handle, Gold);
                Scrollbar native = scrollbar.gameObject.AddComponent<Scrollbar>();
                native.targetGraphic = knob;
                native.handleRect = handle;
                native.direction = Scrollbar.Direction.BottomToTop;
                grid.verticalScrollbar = native;
                if (grid.viewport && grid.viewport != grid.transform) grid.viewport.offsetMax -= new Vector2(16f, 0f);
            }
            grid.vertical = true;
            grid.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        /// <summary>
        /// Builds the scale row inside the gear menu: a 0.6 to 1.5 slider initialised without
        /// notification, so setting the stored value does not trigger a commit.
        /// </summary>
        private void CreateScale(RectTransform row)
        {
            scaleText = Label("", row, 0f, 0.4f);
            RectTransform field = Rect("Scale", row);
            Span(field, 0.4f, 0.995f, 3);
            RectTransform track = Rect("Track", field);
            track.anchorMin = new Vector2(0f, 0.35f);
            track.anchorMax = new Vector2(1f, 0.65f);
            track.offsetMin = track.offsetMax = Vector2.zero;
            Image(track, new Color(0.84f, 0.81f, 0.72f, 1f));
            RectTransform channel = Rect("Channel", track);
            channel.offsetMin = Vector2.one;
            channel.offsetMax = -Vector2.one;
            Image(channel, new Color(0.06f, 0.06f, 0.05f, 1f));
            RectTransform fill = Rect("Fill", channel);
            Image(fill, Gold);
            RectTransform handle = Rect("Handle", field);
            handle.sizeDelta = new Vector2(22f, 0f);
            Image(handle, new Color(0.06f, 0.06f, 0.05f, 1f));
            RectTransform grip = Rect("Grip", handle);
            grip.offsetMin = new Vector2(3f, 3f);
            grip.offsetMax = new Vector2(-3f, -3f);
            Image knob = Image(grip, new Color(1f, 0.96f, 0.80f, 1f));
            slider = field.gameObject.AddComponent<HammerScale>();
            slider.handleRect = handle;
            slider.fillRect = fill;
            slider.targetGraphic = knob;
            slider.minValue = 0.6f;
            slider.maxValue = 1.5f;
            slider.Owner = this;
            slider.SetValueWithoutNotify(WorldcraftPlugin.Scale.Value);
            // While the handle is held only the percentage text follows; clicks and keyboard
            // changes commit at once, and a drag commits on release through HammerScale.
            slider.onValueChanged.AddListener(_ =>
            {
                if (slider.Dragging)
                {
                    Labels();
                    return;
                }
                CommitScale();
            });
        }

        /// <summary>
        /// Creates a child rect stretched over its whole parent; callers override anchors
        /// afterwards as needed.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        private static Image Image(RectTransform rect, Color color)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Anchors the rect across the left-to-right fraction of its parent at full height, inset
        /// horizontally by margin and vertically by 2.
        /// </summary>
        private static void Span(RectTransform rect, float left, float right, float margin)
        {
            rect.anchorMin = new Vector2(left, 0f);
            rect.anchorMax = new Vector2(right, 1f);
            rect.offsetMin = new Vector2(margin, 2f);
            rect.offsetMax = new Vector2(-margin, -2f);
        }

        /// <summary>
        /// Borrows the HUD piece description font, so Hud.instance must exist. Raycasts are off so
        /// clicks reach the button behind the text.
        /// </summary>
        private static TMP_Text Label(string text, RectTransform parent, float left, float right)
        {
            RectTransform rect = Rect("Label", parent);
            Span(rect, left, right, 4);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = Hud.instance.m_pieceDescription.font;
            label.fontSize = 15f;
            label.enableAutoSizing = true;
            label.fontSizeMin = 9f;
            label.fontSizeMax = 15f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        private void Labels()
        {
            if (!toggleText) return;
            toggleText.text = (WorldcraftPlugin.ShowAll.Value ? "[×]  " : "[ ]  ") + Words.Local("$wc_all");
            // Shows the live slider value, not the saved one: 0.85 reads as 85%.
            scaleText.text = Words.Local("$wc_scale") + " " + Mathf.RoundToInt(slider.value * 100f) + "%";
        }

        internal void CommitScale()
        {
            // Nothing happens when the value is unchanged, so a value event followed by release
            // relays out only once.
            if (!slider || Mathf.Approximately(WorldcraftPlugin.Scale.Value, slider.value)) return;
            WorldcraftPlugin.Scale.Value = slider.value;
            ApplyLayout();
            Labels();
        }

        // Keep the complete title bar and retained catalogue inside its native region without adding
        // scroll. Reapply for presentation scale and late native repositioning of the card.
        private void ApplyLayout()
        {
            if (!panel) return;
            bool active = IsHammer;
            // The original transform is restored first; when the hammer is not active the panel
            // stays there.
            panel.localScale = originalScale;
            panel.anchoredPosition = originalPosition;
            if (!active) return;
            // Largest scale at which the panel fits the BuildUi: a 1000-wide panel in an 800-wide
            // viewport gives 0.8, so a saved 1.2 is clamped to 0.8. The max(1) guards against a
            // zero size.
            float fit = viewport.rect.width / Mathf.Max(1f, panel.rect.width * Mathf.Abs(originalScale.x));
            // The 36 extra units reserve room for the title bar, which sits outside the panel
            // rect.
            float maximum = viewport.rect.height / Mathf.Max(1f, (panel.rect.height + 36f) * Mathf.Abs(originalScale.y));
            float scale = Mathf.Min(WorldcraftPlugin.Scale.Value, fit, maximum);
            panel.localScale = originalScale * scale;
            panel.anchoredPosition = originalPosition + WorldcraftPlugin.Offset.Value;

            // After scaling and offsetting, the panel corners are measured in viewport space and
            // pushed back inside. For example, low.x of -30 with xMin of 0 adds +30 to the shift.
            Vector3[] corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            Vector3 low = viewport.InverseTransformPoint(corners[0]);
            Vector3 high = viewport.InverseTransformPoint(corners[2]);
            header.GetWorldCorners(corners); // Bottom-left, top-left, top-right, bottom-right.
            // The title bar sits above the panel, so its top edge counts as the top of the whole
            // block.
            high.y = Mathf.Max(high.y, viewport.InverseTransformPoint(corners[2]).y);
            Vector2 shift = new Vector2(
                Mathf.Max(0f, viewport.rect.xMin - low.x) + Mathf.Min(0f, viewport.rect.xMax - high.x),
                Mathf.Max(0f, viewport.rect.yMin - low.y) + Mathf.Min(0f, viewport.rect.yMax - high.y));
            panel.position += viewport.TransformVector(shift);
            // Recorded so LateUpdate can detect a resolution change.
            screen = new Vector2Int(Screen.width, Screen.height);
        }

        /// <summary>
        /// Converts the screen-space delta to parent-local units by mapping the origin and the
        /// delta and subtracting. The offset is taken from the current, already clamped position,
        /// so dragging past an edge does not build up a hidden offset.
        /// </summary>
        internal void Drag(Vector2 delta)
        {
            RectTransform owner = panel.parent as RectTransform;
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // The camera must match the canvas render mode.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(owner, Vector2.zero, camera, out Vector2 start)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(owner, delta, camera, out Vector2 end)) return;
            WorldcraftPlugin.Offset.Value = panel.anchoredPosition - originalPosition + end - start;
            ApplyLayout();
        }

        /// <summary>
        /// Runs only while the title bar is shown. Requirement refreshes are deferred here from
        /// StationRequirementsChanged.
        /// </summary>
        private void LateUpdate()
        {
            if (!header || !header.gameObject.activeSelf) return;
            UpdateSettingsAccess();
            if (refreshRequirements)
            {
                refreshRequirements = false;
                foreach (BuildUiPieceButton button in Buttons(menu))
                    if (button && button.Piece) button.UpdateRequirements();
            }
            // Resolution and aspect are layout inputs too.
            if (!slider.Dragging && (screen.x != Screen.width || screen.y != Screen.height)) ApplyLayout();
            if (!restoreScroll) return;
            // Content size must reflect the new category before a normalized position is set;
            // StopMovement cancels inertia that would drift away from it.
            Canvas.ForceUpdateCanvases();
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = wantedPosition;
            restoreScroll = false;
        }

        internal static void StationRequirementsChanged()
        {
            if (current) current.refreshRequirements = true;
        }

        /// <summary>
        /// Packs the tab and tag into one key, e.g. tab 2 and tag 5 give (2 &lt;&lt; 32) | 5. The
        /// uint cast keeps a negative tag from sign-extending over the tab bits. The outgoing
        /// category's scroll is saved, and an unseen category opens at 1, the top.
        /// </summary>
        internal static void Category(int tab, int tag)
        {
            if (!IsHammer || !current || !current.scroll) return;
            long category = ((long)tab << 32) | (uint)tag;
            if (current.currentCategory == category) return;
            if (current.currentCategory != long.MinValue) current.positions[current.currentCategory] = current.scroll.verticalNormalizedPosition;
            current.currentCategory = category;
            current.restoreScroll = true;
            current.wantedPosition = current.positions.TryGetValue(category, out float position) ? position : 1f;
        }

        /// <summary>
        /// Replaces the native search. Text is folded and split on spaces, so empty text yields no
        /// terms and every button is shown. A piece matches when each term occurs in its cached
        /// index text or in any of its localized search terms.
        /// </summary>
        internal static void Search(BuildUi ui, string text)
        {
            string now = Localization.instance.GetSelectedLanguage();
            if (language != now)
            {
                language = now;
                index.Clear();
                if (current) current.Labels();
            }
            string[] terms = Words.Fold(text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (BuildUiPieceButton button in Buttons(ui))
            {
                Piece piece = button.Piece;
                if (!piece) continue;
                if (!index.TryGetValue(piece, out string words)) index[piece] = words = Words.Index(piece);
                bool shown = terms.All(t => words.Contains(t) || button.LocalizedSearchTerms.Any(s => s.Contains(t)));
                // Icons are requested only for pieces revealed by a non-empty search.
                if (shown && terms.Length > 0) WorldcraftPlugin.RequestIcon(piece, true);
                if (button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
            }
            // Navigation is rebuilt because visibility changed.
            Navigation(ui);
        }

        /// <summary>
        /// Reassigns the piece's current icon sprite to each button showing that piece.
        /// </summary>
        internal static void RefreshIcon(Piece p)
        {
            if (!current || !current.menu) return;
            foreach (BuildUiPieceButton b in Buttons(current.menu))
                if (b.Piece == p) Icon(b).sprite = p.m_icon;
        }

        private static readonly AccessTools.FieldRef<BuildUiPieceButton, Image> Icon = AccessTools.FieldRefAccess<BuildUiPieceButton, Image>("m_icon");

        /// <summary>
        /// A piece counts as locked only if it is in the catalogue and the local player cannot
        /// select it. The badge is created once per button and then only toggled.
        /// </summary>
        internal static void Mark(BuildUiPieceButton button)
        {
            Piece piece = button.Piece;
            Transform existing = button.transform.Find("Worldcraft lock");
            bool locked = Catalogue.Pieces.ContainsKey(piece) && !Knowledge.CanSelect(Player.m_localPlayer, piece);
            if (locked && !existing)
            {
                RectTransform rect = Rect("Worldcraft lock", button.transform);
                rect.anchorMin = new Vector2(1f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 1f);
                rect.sizeDelta = new Vector2(17f, 17f);
                Image(rect, Background).raycastTarget = false;
                Label("×", rect, 0f, 1f).color = Gold;
                existing = rect;
            }
            if (existing) existing.gameObject.SetActive(locked);
            WorldcraftPlugin.RequestIcon(piece, false);
        }

        // A per-server management control in the title bar. Clicking it opens a menu;
        // only an administrator sees and edits the server rules there.
        private void CreateSettings()
        {
            gear = Rect("Server settings", header);
            Span(gear, 0.190f, 0.250f, 1f);
            Button gearButton = gear.gameObject.AddComponent<Button>();
            gearButton.targetGraphic = Image(gear, Track);
            RectTransform cog = Rect("Gear", gear);
            cog.anchorMin = cog.anchorMax = new Vector2(0.5f, 0.5f);
            cog.sizeDelta = new Vector2(22f, 22f);
            Graphic icon = cog.gameObject.AddComponent<HammerCog>();
            icon.color = Gold;
            icon.raycastTarget = false;

            settings = Rect("Server rules", header);
            settings.anchorMin = new Vector2(0f, 0f);
            settings.anchorMax = new Vector2(1f, 0f);
            settings.pivot = new Vector2(0.5f, 1f);
            // 38 units per row: the scale row plus seven rule rows gives 304.
            settings.sizeDelta = new Vector2(0f, 38 * (settingsLabels.Length + 1));
            Image(settings, Background);
            RectTransform localLayout = Rect("Local layout", settings);
            localLayout.anchorMin = new Vector2(0f, 1f);
            localLayout.anchorMax = Vector2.one;
            localLayout.offsetMin = new Vector2(5f, -36f);
            localLayout.offsetMax = new Vector2(-5f, -2f);
            CreateScale(localLayout);
            for (int i = 0; i < settingsLabels.Length; i++)
            {
                // A fresh local each pass, so each click handler captures its own rule rather than
                // the loop index.
                BuildRules.Rule rule = (BuildRules.Rule)i;
                RectTransform row = Rect(rule.ToString(), settings);
                row.anchorMin = new Vector2(0f, 1f);
                row.anchorMax = Vector2.one;
                // Row i spans from 38(i+1) to 38(i+2) below the top, inset by 2, so row 0 sits
                // directly under the scale row.
                row.offsetMin = new Vector2(5f, -38 * (i + 2) + 2);
                row.offsetMax = new Vector2(-5f, -38 * (i + 1) - 2);
                Button button = row.gameObject.AddComponent<Button>();
                button.targetGraphic = Image(row, Track);
                settingsLabels[i] = Label("", row, 0f, 1f);
                settingsLabels[i].alignment = TextAlignmentOptions.MidlineLeft;
                button.onClick.AddListener(() => ToggleRule(rule));
            }
            // Hidden until the gear is clicked.
            settings.gameObject.SetActive(false);
            gearButton.onClick.AddListener(() =>
            {
                settings.gameObject.SetActive(!settings.gameObject.activeSelf);
                UpdateSettingsAccess();
            });
        }

        private void OnDisable()
        {
            // Valheim reuses BuildUi; a reopened card must never come back with the previous menu floating over it.
            if (settings) settings.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called each LateUpdate. Non-admins get a 38-unit menu with only the scale row. The rule
        /// states are packed into a bitmask, e.g. rules 0 and 2 on give 5, and the labels are
        /// rewritten only when the mask or the language changes, so rule changes show up while the
        /// menu is open.
        /// </summary>
        private void UpdateSettingsAccess()
        {
            if (gear.gameObject.activeSelf != IsHammer) gear.gameObject.SetActive(IsHammer);
            bool admin = IsHammer && BuildRules.CanEdit;
            settings.sizeDelta = new Vector2(0f, admin ? 38 * (settingsLabels.Length + 1) : 38);
            foreach (TMP_Text row in settingsLabels) row.transform.parent.gameObject.SetActive(admin);
            if (!settings.gameObject.activeSelf) return;
            if (!IsHammer) { settings.gameObject.SetActive(false); return; }
            int rules = 0;
            for (int i = 0; i < settingsLabels.Length; i++) if (BuildRules.Entry((BuildRules.Rule)i).Value) rules |= 1 << i;
            string language = Localization.instance.GetSelectedLanguage();
            if (rules == displayedRules && language == settingsLanguage) return;
            settingsLanguage = language;
            displayedRules = rules;
            for (int i = 0; i < settingsLabels.Length; i++)
                settingsLabels[i].text = ((rules & (1 << i)) != 0 ? "[×]  " : "[ ]  ") + Words.Local(settingKeys[i]);
        }

        /// <summary>
        /// Turning Physics on asks for confirmation first. The confirm callback rechecks that the
        /// same network instance still exists and edit rights still hold, since the world may
        /// change while the popup is open. Every other change is applied directly.
        /// </summary>
        private void ToggleRule(BuildRules.Rule rule)
        {
            if (!BuildRules.CanEdit) return;
            bool value = !BuildRules.Entry(rule).Value;
            if (rule == BuildRules.Rule.Physics && value)
            {
                ZNet world = ZNet.instance;
                UnifiedPopup.Push(new YesNoPopup("$wc_physics", "$wc_collapse_warning",
                    () => { UnifiedPopup.Pop(); if (world && world == ZNet.instance && BuildRules.CanEdit) BuildRules.Set(rule, true); },
                    () => { UnifiedPopup.Pop(); }, true, true));
            }
            else BuildRules.Set(rule, value);
        }
    }

    /// <summary>
    /// Lets the title bar be dragged by forwarding pointer drag deltas to its menu.
    /// </summary>
    public sealed class HammerDrag : MonoBehaviour, IDragHandler
    {
        internal HammerMenu Owner;
        public void OnDrag(PointerEventData eventData) { if (Owner) Owner.Drag(eventData.delta); }
    }

    // A captured gesture has one observable end. Submit on release so brief or cancelled grabs cost no relayout.
    public sealed class HammerScale : Slider
    {
        /// <summary>
        /// Set by CreateScale so release can commit through the menu.
        /// </summary>
        internal HammerMenu Owner;
        internal bool Dragging { get; private set; }

        public override void OnPointerDown(PointerEventData data)
        {
            // Only the left button starts a drag, matching the release check below.
            if (data.button == PointerEventData.InputButton.Left) Dragging = true;
            base.OnPointerDown(data);
        }

        public override void OnPointerUp(PointerEventData data)
        {
            base.OnPointerUp(data);
            if (data.button == PointerEventData.InputButton.Left) Finish();
        }

        /// <summary>
        /// Disabling mid-drag commits the held value instead of losing it.
        /// </summary>
        protected override void OnDisable()
        {
            Finish();
            base.OnDisable();
        }

        private void Finish()
        {
            // Guarded so release and disable together commit only once.
            if (!Dragging) return;
            Dragging = false;
            if (Owner) Owner.CommitScale();
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    internal static class HammerOpen
    {
        /// <summary>
        /// Also runs when a menu already exists, so its bar is hidden again for other tools.
        /// Category checks IsHammer itself.
        /// </summary>
        private static void Postfix(BuildUi __instance, ScrollRect ___m_pieceScrollRect, RectTransform ___m_tabContainer, int ___m_currentPieceList, int ___m_currentTagId)
        {
            if (HammerMenu.IsHammer || __instance.GetComponent<HammerMenu>()) HammerMenu.Open(__instance, ___m_pieceScrollRect, ___m_tabContainer);
            HammerMenu.Category(___m_currentPieceList, ___m_currentTagId);
        }
    }

    [HarmonyPatch(typeof(BuildUi), "UpdateSearch")]
    internal static class HammerSearch
    {
        /// <summary>
        /// Returning false skips the native search while the hammer is held.
        /// </summary>
        private static bool Prefix(BuildUi __instance, string term)
        {
            if (!HammerMenu.IsHammer) return true;
            HammerMenu.Search(__instance, term);
            return false;
        }
    }

    [HarmonyPatch(typeof(BuildUi), "SetCurrentTag")]
    internal static class HammerTag
    {
        // Restore the exact pre-click search text, then view its filter.
        private static void Prefix(GuiInputField ___m_searchField, out string __state) =>
            __state = HammerMenu.IsHammer ? ___m_searchField.text : null;

        /// <summary>
        /// A null state means the hammer was not held before the tag change.
        /// </summary>
        private static void Postfix(string __state, GuiInputField ___m_searchField, int ___m_currentPieceList, int ___m_currentTagId)
        {
            if (__state == null) return;
            if (__state != ___m_searchField.text) ___m_searchField.SetTextWithoutNotify(__state);
            HammerMenu.Category(___m_currentPieceList, ___m_currentTagId);
        }
    }

    [HarmonyPatch(typeof(BuildUiPieceButton), "UpdateRequirements")]
    internal static class HammerBadge
    {
        /// <summary>
        /// Refreshes the lock badge whenever a hammer button's requirements update.
        /// </summary>
        private static void Postfix(BuildUiPieceButton __instance)
        {
            if (__instance.Piece && HammerMenu.IsHammer) HammerMenu.Mark(__instance);
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
    internal static class HammerSelection
    {
        /// <summary>
        /// Returning false stops the native selection and shows the lock reason instead.
        /// </summary>
        private static bool Prefix(Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (Knowledge.CanSelect(player, piece)) return true;
            player.Message(MessageHud.MessageType.Center, Knowledge.LockText(player, piece, Catalogue.Pieces[piece]));
            return false;
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class HammerDetails
    {
        /// <summary>
        /// Appends the coloured lock reason to catalogue pieces the local player cannot select.
        /// </summary>
        private static void Postfix(Hud __instance, Piece piece)
        {
            if (!piece || !Catalogue.Pieces.TryGetValue(piece, out _) || Knowledge.CanSelect(Player.m_localPlayer, piece)) return;
            __instance.m_pieceDescription.text += "\n<color=#e6bb73>" + Words.Local("$wc_locked") + " · " +
                Knowledge.LockText(Player.m_localPlayer, piece, Catalogue.Pieces[piece]) + "</color>";
        }
    }
}
