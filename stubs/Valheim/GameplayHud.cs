// Stand-in for Valheim's HUD, build menu, pause menu, camera, messages and popups (host program, not served here):
// only the members src/ uses. Hud builds a small build-menu hierarchy of its own when none is assigned.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Nothing here draws. Popups sit in a static list, messages collect in m_messages, and the build
/// menu is rebuilt from the local player's build tool, with a tag filter applied only on the next
/// Update.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;

    void Awake()
    {
        instance = this;
        if (!m_buildUi) BuildInterface();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    static RectTransform Rect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>Canvas, piece description and a closed build menu.</summary>
    void BuildInterface()
    {
        RectTransform canvas = Rect("Hud canvas", transform);
        canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
        canvas.gameObject.AddComponent<Canvas>();
        RectTransform description = Rect("Piece description", canvas);
        description.anchorMin = description.anchorMax = new Vector2(0.5f, 0f);
        description.sizeDelta = new Vector2(600f, 120f);
        m_pieceDescription = description.gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform build = Rect("Build hud", canvas);
        build.anchorMin = Vector2.zero;
        build.anchorMax = Vector2.one;
        build.sizeDelta = Vector2.zero;
        m_buildHud = build.gameObject;
        m_buildHud.SetActive(false);
        m_buildUi = m_buildHud.AddComponent<BuildUi>();
        m_buildUi.Setup();
    }

    public static bool InBuildUi() => instance && instance.m_buildHud && instance.m_buildHud.activeSelf;

    public void TogglePieceSelection()
    {
        if (InBuildUi()) HidePieceSelection();
        else ShowPieceSelection();
    }
    public void ShowPieceSelection()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.GetBuildTool()) return;
        m_buildHud.SetActive(true);
        m_buildUi.OpenBuildMenu();
    }
    public void HidePieceSelection() { if (m_buildHud) m_buildHud.SetActive(false); }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.GetBuildTool())
        {
            if (InBuildUi()) HidePieceSelection();
            return;
        }
        SetupPieceInfo(player.GetSelectedPiece());
    }

    /// <summary>Shows the selected piece's description and required station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupPieceInfo(Piece piece)
    {
        if (!m_pieceDescription) return;
        if (!piece) { m_pieceDescription.text = ""; return; }
        string text = piece.m_name + "\n" + piece.m_description;
        CraftingStation station = piece.m_craftingStation;
        if (station) text += "\n$hud_required " + station.m_name;
        m_pieceDescription.text = Gameplay.Localize(text);
    }
}

public class BuildUi : MonoBehaviour
{
    [SerializeField] ScrollRect m_pieceScrollRect;
    [SerializeField] RectTransform m_tabContainer;
    [SerializeField] GuiInputField m_searchField;
    List<BuildUiPieceButton> m_pieceButtons = new();
    List<BuildUiPieceButton> m_navigation = new();
    int m_currentPieceList;
    int m_currentTagId = -1;
    bool m_dirty;

    static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
        return rect;
    }

    /// <summary>Panel with category tabs, search field and a scrolling piece grid.</summary>
    internal void Setup()
    {
        RectTransform panel = Rect("Panel", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-380f, -280f), new Vector2(380f, 280f));
        m_tabContainer = Rect("Tabs", panel, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -40f), Vector2.zero);
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            int category = i;
            RectTransform tab = Rect(((Piece.PieceCategory)i).ToString(), m_tabContainer, new Vector2(i / 8f, 0f), new Vector2((i + 1) / 8f, 1f), Vector2.zero, Vector2.zero);
            tab.gameObject.AddComponent<Button>().onClick.AddListener(() => SetCategory(category));
        }
        RectTransform search = Rect("Search", panel, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -80f), new Vector2(0f, -44f));
        m_searchField = search.gameObject.AddComponent<GuiInputField>();
        m_searchField.onValueChanged.AddListener(UpdateSearch);
        RectTransform grid = Rect("Pieces", panel, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -84f));
        m_pieceScrollRect = grid.gameObject.AddComponent<ScrollRect>();
        m_pieceScrollRect.viewport = Rect("Viewport", grid, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_pieceScrollRect.content = Rect("Content", m_pieceScrollRect.viewport, new Vector2(0f, 1f), Vector2.one, Vector2.zero, Vector2.zero);
    }

    static PieceTable Table => Player.m_localPlayer ? Player.m_localPlayer.GetBuildTool() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        PieceTable table = Table;
        if (!table) return;
        m_currentPieceList = (int)table.m_selectedCategory;
        RefreshPieces();
    }

    /// <summary>Shows another category tab through OpenBuildMenu.</summary>
    public void SetCategory(int category)
    {
        PieceTable table = Table;
        if (!table) return;
        table.m_selectedCategory = (Piece.PieceCategory)category;
        OpenBuildMenu();
    }

    /// <summary>Filters by a usage tag (bit index, -1 for all). Clears the search; the list refreshes next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentTag(int tagId)
    {
        m_currentTagId = tagId;
        if (m_searchField) m_searchField.SetTextWithoutNotify("");
        m_dirty = true;
    }

    void Update()
    {
        if (!m_dirty) return;
        m_dirty = false;
        RefreshPieces();
    }

    void RefreshPieces()
    {
        foreach (BuildUiPieceButton old in m_pieceButtons) if (old) DestroyImmediate(old.gameObject);
        m_pieceButtons.Clear();
        PieceTable table = Table;
        if (!table) return;
        Transform content = m_pieceScrollRect && m_pieceScrollRect.content ? m_pieceScrollRect.content : transform;
        foreach (Piece piece in table.GetAvailablePieces(m_currentPieceList))
        {
            if (m_currentTagId >= 0 && ((int)piece.m_usage & (1 << m_currentTagId)) == 0) continue;
            var go = new GameObject(piece.name, typeof(RectTransform));
            go.transform.SetParent(content, false);
            BuildUiPieceButton button = go.AddComponent<BuildUiPieceButton>();
            button.Setup(piece);
            Piece chosen = piece;
            go.AddComponent<Button>().onClick.AddListener(() => OnSelectPiece(chosen));
            m_pieceButtons.Add(button);
            button.UpdateRequirements();
        }
        UpdateSearch(m_searchField ? m_searchField.text : "");
    }

    /// <summary>Shows the buttons whose piece name or search terms contain the text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSearch(string term)
    {
        string needle = (term ?? "").Trim().ToLowerInvariant();
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            bool shown = needle.Length == 0 || button.LocalizedSearchTerms.Any(s => s.Contains(needle));
            if (button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
        }
        ConfigureButtonNavigation();
    }

    /// <summary>Orders the visible buttons for keyboard and gamepad navigation.</summary>
    void ConfigureButtonNavigation() => m_navigation = m_pieceButtons.Where(b => b && b.gameObject.activeSelf).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        player.SetSelectedPiece(piece);
        if (Hud.instance) Hud.instance.HidePieceSelection();
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    [SerializeField] Image m_icon;
    bool m_canBuild;
    public Piece Piece { get; private set; }
    public List<string> LocalizedSearchTerms { get; } = new();
    public bool CanBuild => m_canBuild;

    internal void Setup(Piece piece)
    {
        Piece = piece;
        var icon = new GameObject("Icon", typeof(RectTransform));
        icon.transform.SetParent(transform, false);
        m_icon = icon.AddComponent<Image>();
        m_icon.sprite = piece.m_icon;
        LocalizedSearchTerms.Clear();
        LocalizedSearchTerms.Add(Gameplay.Localize(piece.m_name).ToLowerInvariant());
    }

    /// <summary>Greys the icon when the local player cannot build the piece here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        m_canBuild = player && Piece && (player.NoCostCheat() || player.HaveRequirements(Piece, Player.RequirementMode.CanBuild));
        if (m_icon) m_icon.color = m_canBuild ? Color.white : new Color(1f, 0f, 1f, 0.5f);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Places the camera at from, looking at target.</summary>
    public void Aim(Vector3 from, Vector3 target)
    {
        transform.position = from;
        if ((target - from).sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(target - from);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, localized, oldest first.</summary>
    public List<string> m_messages = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Gameplay.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add(text);
    }
    public string LastMessage => m_messages.Count > 0 ? m_messages[m_messages.Count - 1] : "";
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_messages.Add(Gameplay.Localize(topic + " " + description));
}

public delegate void PopupButtonCallback();

public abstract class PopupBase { }

public class YesNoPopup : PopupBase
{
    public readonly string header, text;
    public readonly PopupButtonCallback yesCallback, noCallback;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        this.header = localizeHeader ? Gameplay.Localize(header) : header;
        this.text = localizeText ? Gameplay.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
    public void Yes() => yesCallback?.Invoke();
    public void No() => noCallback?.Invoke();
}

public class UnifiedPopup : MonoBehaviour
{
    static readonly List<PopupBase> s_stack = new();
    public static void Push(PopupBase popup) => s_stack.Add(popup);
    public static void Pop() { if (s_stack.Count > 0) s_stack.RemoveAt(s_stack.Count - 1); }
    public static bool IsVisible() => s_stack.Count > 0;
    public static PopupBase Current => s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null;
}
